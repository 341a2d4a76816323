namespace Prirelix.Edge.Contracts.Runtime;

/// <summary>Closed URL-safe argument contract for a Base v1 remote operation.</summary>
public enum EdgeRemoteOperationArgumentKindV1
{
    /// <summary>The operation accepts no status-operation name argument.</summary>
    None = 0,

    /// <summary>The operation accepts one canonical release reference argument.</summary>
    ReleaseReference = 1,

    /// <summary>
    /// The operation accepts one UTF-8 percent-encoded canonical unversioned module identity argument.
    /// </summary>
    ModuleTarget = 2,
}
