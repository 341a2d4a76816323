using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Text.Json;

namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Describes the outcome of loading a runtime-state file from disk.
/// </summary>
internal enum RuntimeStateLoadOutcome
{
    /// <summary>
    /// A missing file is a normal first-run outcome, kept apart from Corrupt so callers can start
    /// fresh without treating it as damage.
    /// </summary>
    NotFound,
    Corrupt,
    Loaded
}
