/*
 * Declares the capability identifiers for schema version 1. They are exposed as a read-only list
 * in declaration order and as an exact, case-sensitive membership test.
 */
namespace Prirelix.Edge.Contracts.Runtime;

public static class EdgeHostCapabilitiesV1
{
    public const int SchemaVersion = 1;
    public const string LocalControlNamedPipe = "windows.named-pipe";
    public const string ObservedState = "edge.observed-state.v1";
    public const string ReleaseManifest = "edge.release-manifest.v1";
    public const string ReleaseReconcile = "edge.release.reconcile";
    public const string RuntimeRestart = "edge.runtime.restart";
    public const string ModuleRestart = "edge.module.restart";
    public const string DiagnosticsCollect = "edge.diagnostics.collect";

    private static readonly string[] Values =
    [
        LocalControlNamedPipe,
        ObservedState,
        ReleaseManifest,
        ReleaseReconcile,
        RuntimeRestart,
        ModuleRestart,
        DiagnosticsCollect
    ];

    private static readonly IReadOnlySet<string> Known = new HashSet<string>(Values, StringComparer.Ordinal);

    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(Values);

    /// <summary>
    /// A null capability returns false instead of throwing, and matching is ordinal, so a value
    /// with different casing is not defined.
    /// </summary>
    public static bool IsDefined(string capability) =>
        capability is not null && Known.Contains(capability);
}
