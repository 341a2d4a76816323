/*
 * Maps each remote operation name to the local control operation it runs, the kind of argument it
 * takes and any preparation it needs. All exposes the table in its declared order, while
 * TryGetMapping looks names up in a dictionary built from the same array.
 */
namespace Prirelix.Edge.Contracts.Runtime;

public sealed record EdgeRemoteOperationMappingV1(
    string RemoteOperation,
    string LocalControlOperation,
    EdgeRemoteOperationArgumentKindV1 ArgumentKind,
    EdgeRemoteOperationPreparationV1 Preparation);

public static class EdgeRemoteOperationsV1
{
    public const int SchemaVersion = 1;
    public const string ReleaseReconcile = "edge.release.reconcile";
    public const string RuntimeRestart = "edge.runtime.restart";
    public const string ModuleRestart = "edge.module.restart";
    public const string DiagnosticsCollect = "edge.diagnostics.collect";

    private static readonly EdgeRemoteOperationMappingV1[] Values =
    [
        new(
            ReleaseReconcile,
            "runtime.release.apply-staged",
            EdgeRemoteOperationArgumentKindV1.ReleaseReference,
            EdgeRemoteOperationPreparationV1.VerifiedStagedRelease),
        new(
            RuntimeRestart,
            "runtime.restart",
            EdgeRemoteOperationArgumentKindV1.None,
            EdgeRemoteOperationPreparationV1.None),
        new(
            ModuleRestart,
            "module.restart",
            EdgeRemoteOperationArgumentKindV1.ModuleTarget,
            EdgeRemoteOperationPreparationV1.None),
        new(
            DiagnosticsCollect,
            "runtime.diagnostics.collect",
            EdgeRemoteOperationArgumentKindV1.None,
            EdgeRemoteOperationPreparationV1.None)
    ];

    /// <summary>
    /// Built when the type initializes; ToDictionary throws on duplicate keys, so each
    /// RemoteOperation name in Values must be unique.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, EdgeRemoteOperationMappingV1>
        ByRemoteOperation = Values.ToDictionary(
            static mapping => mapping.RemoteOperation,
            StringComparer.Ordinal);

    public static IReadOnlyList<EdgeRemoteOperationMappingV1> All { get; } = Array.AsReadOnly(
        Values);

    public static bool TryGetMapping(
        string remoteOperation,
        out EdgeRemoteOperationMappingV1 mapping)
    {
        // A null name returns false with a null mapping and never reaches the dictionary, whose
        // lookup rejects null keys.
        if (remoteOperation is null)
        {
            mapping = null!;
            return false;
        }

        // Matching is ordinal and case-sensitive; an unknown name returns false.
        return ByRemoteOperation.TryGetValue(remoteOperation, out mapping!);
    }
}
