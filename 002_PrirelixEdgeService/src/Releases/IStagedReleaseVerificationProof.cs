/*
 * Protect makes a proof from a release id and its manifest and module-set SHA-256 strings. Verify
 * checks a proof against the same three values.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal interface IStagedReleaseVerificationProof
    {
        byte[] Protect(string releaseId, string manifestSha256, string moduleSetSha256);

        bool Verify(ReadOnlySpan<byte> proof, string releaseId, string manifestSha256, string moduleSetSha256);
    }
}
