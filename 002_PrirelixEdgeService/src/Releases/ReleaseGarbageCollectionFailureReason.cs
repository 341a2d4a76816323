/*
 * Why release garbage collection stops: corrupt active or previous state, or a failed delete.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ReleaseGarbageCollectionFailureReason
    {
        ActiveStateCorrupt,
        PreviousStateCorrupt,
        DeleteFailure,
    }
}
