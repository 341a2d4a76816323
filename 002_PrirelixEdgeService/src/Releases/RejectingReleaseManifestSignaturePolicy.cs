namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Rejects every manifest: no release signing key is provisioned, so a manifest delivered over
/// the network is never trusted.
/// </summary>
internal sealed class RejectingReleaseManifestSignaturePolicy : IReleaseManifestSignaturePolicy
{
    public bool Verify(ReadOnlySpan<byte> rawManifest) => false;
}
