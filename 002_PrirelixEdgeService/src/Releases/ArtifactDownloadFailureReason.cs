/*
 * Reasons an artifact download fails: invalid request values, a path outside the store, an
 * unsupported scheme, a transport error, a size or digest check, or a staging or commit error.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ArtifactDownloadFailureReason
    {
        InvalidOperationId,
        InvalidArtifactId,
        InvalidExpectedDigest,
        InvalidExpectedSize,
        PathEscapesStore,
        UnsupportedUriScheme,
        TransportFailure,
        SizeExceeded,
        SizeMismatch,
        DigestMismatch,
        StagingFailure,
        CommitFailure,
    }
}
