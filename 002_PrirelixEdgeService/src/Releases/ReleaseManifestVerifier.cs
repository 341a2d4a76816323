/*
 * Verifies raw manifest bytes in a fixed order: the SHA-256 digest against an expected hex string,
 * then the signature policy, and only then JSON parsing, so bytes that fail either check are never
 * parsed. Each rejection throws ReleaseManifestVerificationException with a reason.
 */
using System.Security.Cryptography;
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Releases;

internal sealed class ReleaseManifestVerifier
{
    private IReleaseManifestSignaturePolicy signaturePolicy;

    public ReleaseManifestVerifier(IReleaseManifestSignaturePolicy signaturePolicy)
    {
        this.signaturePolicy = signaturePolicy;
    }

    internal ReleaseManifestDocumentV1 Verify(
        ReadOnlySpan<byte> rawManifest,
        string expectedSha256)
    {
        // The policy is checked here rather than in the constructor, so a null policy surfaces on
        // the first Verify call.
        ArgumentNullException.ThrowIfNull(signaturePolicy);
        // A malformed expected digest is reported as DigestMismatch, the same as a wrong hash.
        if (!TryDecodeDigest(expectedSha256, out var expectedDigest) ||
            !CryptographicOperations.FixedTimeEquals(
                expectedDigest, SHA256.HashData(rawManifest)))
        {
            throw new ReleaseManifestVerificationException(
                ReleaseManifestVerificationFailureReason.DigestMismatch);
        }

        if (!signaturePolicy.Verify(rawManifest))
        {
            throw new ReleaseManifestVerificationException(
                ReleaseManifestVerificationFailureReason.SignatureRejected);
        }

        return ReleaseContractJson.ParseVerifiedManifest(rawManifest);
    }

    private static bool TryDecodeDigest(string value, out byte[] digest)
    {
        digest = [];
        // 64 hex characters decode to the 32 bytes of a SHA-256 digest; Convert.FromHexString
        // accepts both upper- and lowercase digits.
        if (value.Length != 64)
        {
            return false;
        }

        try
        {
            digest = Convert.FromHexString(value);
            return digest.Length == 32;
        }
        catch (FormatException)
        {
            digest = [];
            return false;
        }
    }
}

internal sealed class ReleaseManifestVerificationException : Exception
{
    public ReleaseManifestVerificationException(
        ReleaseManifestVerificationFailureReason reason)
        : base("edge.release.manifestVerificationFailed")
    {
        Reason = reason;
    }

    internal ReleaseManifestVerificationFailureReason Reason { get; }
}
