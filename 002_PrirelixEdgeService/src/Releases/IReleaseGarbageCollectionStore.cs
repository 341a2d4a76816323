/*
 * Lists the stored release ids and deletes a release by its id.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal interface IReleaseGarbageCollectionStore
    {
        IReadOnlyList<string> ListReleaseIds();

        void DeleteRelease(string releaseId);
    }
}
