/*
 * Collection either ran, or was deferred because there is no active release.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ReleaseGarbageCollectionOutcome
    {
        Collected,
        DeferredWithoutActiveRelease,
    }
}
