/*
 * Checks raw manifest bytes against the signature policy. It returns true to accept them.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal interface IReleaseManifestSignaturePolicy
    {
        bool Verify(ReadOnlySpan<byte> rawManifest);
    }
}
