using System.Security.Cryptography;
using System.Text;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Binds a staged release id to its manifest and module-set digests with machine-scope DPAPI, so
/// the proof written at staging (by the installer or the service) verifies only on this machine
/// and only for those exact files.
/// </summary>
internal sealed class DpapiStagedReleaseVerificationProof : IStagedReleaseVerificationProof
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Prirelix.Edge.StagedReleaseVerification.v1");

    public byte[] Protect(string releaseId, string manifestSha256, string moduleSetSha256)
    {
        return ProtectedData.Protect(Statement(releaseId, manifestSha256, moduleSetSha256), Entropy, DataProtectionScope.LocalMachine);
    }

    /// <summary>
    /// A proof that does not decrypt counts as not verified.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> proof, string releaseId, string manifestSha256, string moduleSetSha256)
    {
        byte[] statement;
        try
        {
            statement = ProtectedData.Unprotect(proof.ToArray(), Entropy, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(statement, Statement(releaseId, manifestSha256, moduleSetSha256));
    }

    /// <summary>
    /// Digests are compared as lowercase hex, since callers pass them in either case.
    /// </summary>
    private static byte[] Statement(string releaseId, string manifestSha256, string moduleSetSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseId);
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleSetSha256);
        return Encoding.UTF8.GetBytes($"1\n{releaseId}\n{manifestSha256.ToLowerInvariant()}\n{moduleSetSha256.ToLowerInvariant()}\n");
    }
}
