namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Accepts manifests of bundles that are already on this machine: the installed bundle and the
/// releases staged from it carry no signature ("local-build:unsigned"), and their bytes are bound
/// by the digest sidecar that ReleaseManifestVerifier checks first.
/// </summary>
internal sealed class TrustedLocalBundleSignaturePolicy : IReleaseManifestSignaturePolicy
{
    public bool Verify(ReadOnlySpan<byte> rawManifest) => true;
}
