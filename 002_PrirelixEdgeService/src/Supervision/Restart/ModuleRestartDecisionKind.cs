using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Text.Json;

namespace Prirelix.Edge.Service.Supervision.Restart;

/// <summary>
/// Describes whether bounded restart is allowed for a module (default: crash-storm baseline — restart allowed until max attempts).
/// </summary>
internal enum ModuleRestartDecisionKind
{
    /// <summary>
    /// Restart is the default decision; a module gets it until its restart attempts reach the
    /// maximum.
    /// </summary>
    Restart,
    /// <summary>
    /// Reported once the attempt limit is exceeded, so the module is no longer restarted.
    /// </summary>
    CrashStormExceeded
}
