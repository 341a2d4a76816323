/*
 * Parses the updater command line, accepting exactly the two arguments "--operation-id" and an id
 * that matches the pattern.
 */
using System.Text.RegularExpressions;

namespace Prirelix.Edge.Updater;

internal static partial class BootstrapUpdateCommand
{
    internal static bool TryParse(string[] args, out string operationId)
    {
        operationId = string.Empty;

        if (args is not { Length: 2 }
            || args[0] is not "--operation-id"
            || !OperationIdPattern().IsMatch(args[1]))
        {
            return false;
        }

        operationId = args[1];
        return true;
    }

    /// <summary>
    /// The total length is 19 to 64 characters: "op_" plus 16 to 61 letters, digits, underscores or
    /// hyphens.
    /// </summary>
    [GeneratedRegex("^op_[A-Za-z0-9_-]{16,61}$", RegexOptions.CultureInvariant)]
    private static partial Regex OperationIdPattern();
}
