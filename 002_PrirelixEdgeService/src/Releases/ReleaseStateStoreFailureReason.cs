/*
 * Release state store errors: a bad path, invalid or malformed state, a checksum mismatch, or a
 * write failure.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ReleaseStateStoreFailureReason
    {
        InvalidPath,
        InvalidState,
        MalformedState,
        ChecksumMismatch,
        WriteFailure,
    }
}
