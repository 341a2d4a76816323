/*
 * Static validators for release IDs and local operation IDs, plus a generator for staging
 * directory names. Release IDs must be UUID version 7 text; operation IDs must use a restricted
 * character set and avoid Windows reserved device names.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Releases;

internal static class ReleaseDirectoryName
{
    internal const string StagingPrefix = ".staging-";

    internal static bool IsValidReleaseId(string? value)
    {
        // This requires length 36, hyphens at indexes 8, 13, 18 and 23, the version digit '7' at
        // index 14 and a variant digit 8, 9, a or b at index 19 in either case; the loop then
        // requires hex digits of either case everywhere else.
        if (value is not { Length: 36 } ||
            value[8] != '-' ||
            value[13] != '-' ||
            value[18] != '-' ||
            value[23] != '-' ||
            value[14] != '7' ||
            char.ToLowerInvariant(value[19]) is not ('8' or '9' or 'a' or 'b'))
        {
            return false;
        }

        for (var index = 0; index < value.Length; index++)
        {
            var hyphenPosition = index is 8 or 13 or 18 or 23;
            if (hyphenPosition)
            {
                if (value[index] != '-')
                {
                    return false;
                }

                continue;
            }

            // This holds the raw character, so uppercase hex is tested separately
            // below.
            var character = value[index];
            var decimalDigit = character is >= '0' and <= '9';
            var lowercaseHex = character is >= 'a' and <= 'f';
            var uppercaseHex = character is >= 'A' and <= 'F';
            if (!decimalDigit && !lowercaseHex && !uppercaseHex)
            {
                return false;
            }
        }

        return true;
    }

    internal static string CreateStagingName()
    {
        // Format N gives 32 hex digits without hyphens, so the name is 41 characters long and
        // starts with a dot, which IsValidReleaseId rejects.
        return StagingPrefix + Guid.NewGuid().ToString("N");
    }
}

internal static class LocalOperationId
{
    internal static bool IsValid(string? value)
    {
        // Accepts 1 to 128 characters of ASCII letters, digits, dot, underscore and hyphen, not
        // starting with a dot and not ending with a dot or space.
        if (string.IsNullOrEmpty(value) ||
            value.Length > 128 ||
            value[0] == '.' ||
            value[^1] is ' ' or '.' ||
            IsReservedDeviceName(value))
        {
            return false;
        }

        return value.All(static character =>
            character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_' or '-');
    }

    private static bool IsReservedDeviceName(string value)
    {
        var dot = value.IndexOf('.');
        // Only the text before the first dot is compared, case-insensitively: "con.log" and
        // "Com3.x" are reserved, while "COM0" is not.
        var name = (dot < 0 ? value : value[..dot]).ToUpperInvariant();
        if (name is "CON" or "PRN" or "AUX" or "NUL")
        {
            return true;
        }

        return name.Length == 4 &&
            name[3] is >= '1' and <= '9' &&
            (name.StartsWith("COM", StringComparison.Ordinal) ||
             name.StartsWith("LPT", StringComparison.Ordinal));
    }
}
