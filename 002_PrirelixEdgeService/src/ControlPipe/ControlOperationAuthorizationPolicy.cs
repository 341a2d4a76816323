/*
 * Gives each known control operation name a minimum client capability. Lookup is exact and
 * case-sensitive. An operation that is not listed yields null, and the authorization dispatcher
 * then applies no capability check to it.
 */
namespace Prirelix.Edge.Service.ControlPipe;

/// <summary>
/// Immutable edge-side mirror of the admin ownership matrix. Unknown operations return null and
/// remain owned by the downstream dispatcher, preserving ordinary validation error behaviour.
/// </summary>
internal static class ControlOperationAuthorizationPolicy
{
    /// <summary>
    /// The table lists 16 operations: 9 at Viewer, 4 at Operator and 3 at Administrator. With the
    /// ordinal comparer, "Runtime.Status.Get" does not match and so gets no requirement. The
    /// dictionary is only exposed read-only and is never written after initialisation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ControlPipeClientCapability> RequiredCapabilityByOperation =
        new Dictionary<string, ControlPipeClientCapability>(StringComparer.Ordinal)
        {
            ["runtime.status.get"] = ControlPipeClientCapability.Viewer,
            ["runtime.modules.list"] = ControlPipeClientCapability.Viewer,
            ["runtime.release.get"] = ControlPipeClientCapability.Viewer,
            ["runtime.update.status"] = ControlPipeClientCapability.Viewer,
            ["runtime.diagnostics.summary"] = ControlPipeClientCapability.Viewer,
            ["runtime.events.subscribe"] = ControlPipeClientCapability.Viewer,
            ["runtime.restart"] = ControlPipeClientCapability.Operator,
            ["module.restart"] = ControlPipeClientCapability.Operator,
            ["runtime.diagnostics.collect"] = ControlPipeClientCapability.Operator,
            ["runtime.diagnostics.frontend"] = ControlPipeClientCapability.Viewer,
            ["runtime.overview.get"] = ControlPipeClientCapability.Viewer,
            ["runtime.settings.get"] = ControlPipeClientCapability.Viewer,
            ["runtime.settings.apply"] = ControlPipeClientCapability.Operator,
            ["runtime.release.apply-staged"] = ControlPipeClientCapability.Administrator,
            ["runtime.release.rollback"] = ControlPipeClientCapability.Administrator,
            ["runtime.repair"] = ControlPipeClientCapability.Administrator,
        };

    /// <summary>
    /// Returns null instead of throwing for unknown names. A null operation string, however, makes
    /// TryGetValue throw ArgumentNullException.
    /// </summary>
    internal static ControlPipeClientCapability? RequiredCapability(string operation) =>
        RequiredCapabilityByOperation.TryGetValue(operation, out var capability) ? capability : null;
}
