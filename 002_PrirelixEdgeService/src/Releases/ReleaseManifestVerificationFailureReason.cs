/*
 * Manifest verification fails on a digest mismatch or a rejected signature.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ReleaseManifestVerificationFailureReason
    {
        DigestMismatch,
        SignatureRejected,
    }
}
