using System.Security.Cryptography;
using System.Text;

namespace Prirelix.Edge.Contracts.Diagnostics;

internal static partial class StructuredLogValidation
{
    /// <summary>
    /// A canonical projection stays as it is, a raw identity up to the preserved length is kept,
    /// and a longer raw identity becomes "sha256:" plus the lowercase hex SHA-256 of its UTF-8 bytes.
    /// </summary>
    private static bool TryResolveIdentity(string value, bool allowEmpty, out string resolved)
    {
        resolved = string.Empty;
        if (IsResolvedIdentity(value, allowEmpty))
        {
            resolved = value;
            return true;
        }
        // Of the rest only a raw identity longer than the preserved length is projected; no value
        // that long is reserved.
        if (value.Length <= MaximumPreservedIdentityLength || !IsRawIdentity(value))
        {
            return false;
        }
        resolved = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        return true;
    }
}
