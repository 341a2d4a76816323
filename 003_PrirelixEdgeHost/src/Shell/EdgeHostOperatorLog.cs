/*
 * Appends one-line operator records under the roaming application-data folder, accepting only
 * short restricted tokens so no free text reaches the file. The constructor fixes the path once;
 * each Write validates its fields, formats a UTC line, then under a lock creates the directory and
 * appends with write-through and a disk flush.
 */
using System.Text;

namespace Prirelix.Edge.Host.Shell;

internal sealed class EdgeHostOperatorLog
{
    private readonly string path;
    private readonly Lock writeLock = new();

    /// <summary>
    /// Null falls back to the user's roaming folder; either value must be non-blank and fully
    /// qualified, otherwise ArgumentException is thrown.
    /// </summary>
    internal EdgeHostOperatorLog(string? roamingApplicationData = null)
    {
        var roaming = roamingApplicationData ??
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        ArgumentException.ThrowIfNullOrWhiteSpace(roaming);
        if (!Path.IsPathFullyQualified(roaming))
        {
            throw new ArgumentException(
                "EdgeHost roaming directory must be absolute.",
                nameof(roamingApplicationData));
        }

        path = Path.Combine(roaming, "Prirelix", "Edge", "logs", "Prirelix.Edge.Host.log");
    }

    internal void Write(
        string level, string operation, string result, string? errorCode = null)
    {
        // One invalid field rejects the whole record instead of cleaning it; errorCode is optional
        // but, when given, must pass the stricter upper-case check.
        if (!IsSafeToken(level) || !IsSafeToken(operation) ||
            !IsSafeToken(result) ||
            (errorCode is not null && !IsSafeErrorCode(errorCode)))
        {
            throw new ArgumentException("EDGE_HOST_LOG_METADATA_INVALID");
        }

        var suffix = errorCode is null ? string.Empty : " error_code=" + errorCode;
        var line = $"{DateTimeOffset.UtcNow:O} [{level}] component=edge-host " +
            $"operation={operation} result={result}{suffix}" +
            Environment.NewLine;
        var bytes = new UTF8Encoding(false).GetBytes(line);

        // The lock orders writers within this instance; FileShare.Read still lets readers open the
        // file during a write.
        using var _ = writeLock.EnterScope();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = new FileStream(
            path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 4_096,
            options: FileOptions.WriteThrough);
        file.Write(bytes);
        file.Flush(flushToDisk: true);
    }

    private static bool IsSafeToken(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 64 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_');

    /// <summary>
    /// The first character must be an upper-case letter, so "EDGE_HOST_IO_FAILURE" passes while
    /// "_X" or "edge" fail.
    /// </summary>
    private static bool IsSafeErrorCode(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 64 &&
        char.IsAsciiLetterUpper(value[0]) &&
        value.All(character => char.IsAsciiLetterUpper(character) ||
            char.IsAsciiDigit(character) || character == '_');
}
