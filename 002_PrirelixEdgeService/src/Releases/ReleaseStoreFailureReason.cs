/*
 * Release store errors: an invalid id, a path outside the store, a release that already exists or
 * is missing, missing staging, or a staging, commit or delete failure.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ReleaseStoreFailureReason
    {
        InvalidReleaseId,
        PathEscapesStore,
        ReleaseAlreadyExists,
        ReleaseNotFound,
        StagingNotFound,
        StagingFailure,
        CommitFailure,
        DeleteFailure,
    }
}
