/*
 * Immutable records for release compatibility data: the runtime's agent, service and schema
 * versions with its supported protocol versions and capabilities, the result of a compatibility
 * check with an optional failure reason, and a rollback disposition.
 */
using System.Collections.Immutable;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Prirelix.Edge.Contracts.Diagnostics;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.Diagnostics;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Releases;

internal sealed record ReleaseRuntimeCompatibility(
    string AgentVersion,
    string WindowsServiceVersion,
    long SchemaVersion,
    IReadOnlySet<string> ProtocolVersions,
    IReadOnlySet<string> Capabilities);

internal sealed record ReleaseCompatibilityEvaluation(
    bool IsCompatible,
    ReleaseCompatibilityFailureReason? FailureReason);

internal sealed record ReleaseRollbackCompatibility(
    ReleaseRollbackDisposition Disposition)
{
    /// <summary>
    /// True only for DirectRollbackAllowed; every other disposition reports false.
    /// </summary>
    internal bool AllowsDirectSoftwareRollback =>
        Disposition == ReleaseRollbackDisposition.DirectRollbackAllowed;
}
