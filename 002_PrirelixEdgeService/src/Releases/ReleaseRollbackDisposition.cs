/*
 * Rollback verdict: a direct rollback is allowed, a database restore is required, or the release
 * contract is invalid.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ReleaseRollbackDisposition
    {
        DirectRollbackAllowed,
        DatabaseRestoreRequired,
        InvalidReleaseContract,
    }
}
