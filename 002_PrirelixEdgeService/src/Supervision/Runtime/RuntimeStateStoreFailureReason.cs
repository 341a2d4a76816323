namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Describes why a runtime-state file could not be loaded or saved.
/// </summary>
internal enum RuntimeStateStoreFailureReason
{
    /// <summary>
    /// The file was read but its contents could not be parsed as JSON.
    /// </summary>
    MalformedJson,
    WriteFailure,
    ReadFailure
}
