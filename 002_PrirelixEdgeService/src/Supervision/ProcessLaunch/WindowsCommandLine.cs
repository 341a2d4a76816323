/*
 * Builds a CreateProcess command line from a ProcessStartInfo's FileName and ArgumentList. Each
 * argument is quoted and escaped so that CommandLineToArgvW splits the line back into the same
 * values. The raw Arguments string is refused, as are an empty executable name, NUL characters and
 * null arguments. The length is checked after each appended argument and once more at the end. The
 * result is a new StringBuilder with capacity for the terminating null.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Builds each argv value as one CommandLineToArgvW token. Raw Arguments are forbidden.
/// </summary>
internal static class WindowsCommandLine
{
    /// <summary>
    /// CreateProcess accepts at most 32 KiB including the terminating null.
    /// </summary>
    internal const int MaxCharactersIncludingTerminator = 32_767;

    internal static StringBuilder Create(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        if (!string.IsNullOrEmpty(startInfo.Arguments))
        {
            throw new ArgumentException(
                "Raw command line arguments are forbidden.",
                nameof(startInfo));
        }

        // Whitespace around FileName is trimmed before the emptiness check and before quoting.
        var executable = startInfo.FileName.AsSpan().Trim();
        if (executable.IsEmpty)
        {
            throw new ArgumentException("Executable name is required.", nameof(startInfo));
        }
        if (executable.Contains('\0'))
        {
            throw new ArgumentException(
                "Executable name contains a null character.",
                nameof(startInfo));
        }

        var commandLine = new StringBuilder();
        AppendExecutable(commandLine, executable);

        foreach (var argument in startInfo.ArgumentList)
        {
            if (argument is null)
            {
                throw new ArgumentException(
                    "Argument list contains a null value.",
                    nameof(startInfo));
            }
            if (argument.AsSpan().Contains('\0'))
            {
                throw new ArgumentException(
                    "Argument list contains a null character.",
                    nameof(startInfo));
            }

            AppendArgument(commandLine, argument);
            // Checking inside the loop stops an overlong argument list early instead of building
            // the whole string first.
            EnsureWithinWindowsLimit(commandLine.Length, startInfo);
        }

        // Covers the case with no arguments, where the check inside the loop never runs.
        EnsureWithinWindowsLimit(commandLine.Length, startInfo);

        // The returned builder holds the same text with capacity of its length plus one, room for
        // the terminator.
        return new StringBuilder(
            commandLine.ToString(),
            commandLine.Length + 1);
    }

    private static void AppendExecutable(StringBuilder commandLine, ReadOnlySpan<char> executable)
    {
        // A name already wrapped in quotes is copied as it is. Any other name is wrapped in
        // quotes, so C:\Program Files\a.exe is not split at the space.
        var alreadyQuoted = executable.Length >= 2
            && executable[0] == '"'
            && executable[^1] == '"';
        if (!alreadyQuoted)
        {
            commandLine.Append('"');
        }
        commandLine.Append(executable);
        if (!alreadyQuoted)
        {
            commandLine.Append('"');
        }
    }

    private static void AppendArgument(StringBuilder commandLine, string argument)
    {
        commandLine.Append(' ');
        // An empty argument is always quoted, giving "", so it is not lost when the line is split.
        if (argument.Length > 0 && DoesNotRequireQuotes(argument))
        {
            commandLine.Append(argument);
            return;
        }

        // Canonical CommandLineToArgvW escaping. Do not normalize shell metacharacters.
        commandLine.Append('"');
        var index = 0;
        while (index < argument.Length)
        {
            var character = argument[index++];
            // Backslashes are literal unless they come before a quote. Before the closing quote
            // they are doubled, so a b\ becomes "a b\\". Before an embedded quote they are doubled
            // plus one, so a\"b becomes "a\\\"b". Elsewhere they are copied unchanged.
            if (character == '\\')
            {
                var backslashes = 1;
                while (index < argument.Length && argument[index] == '\\')
                {
                    index++;
                    backslashes++;
                }

                if (index == argument.Length)
                {
                    commandLine.Append('\\', checked(backslashes * 2));
                }
                else if (argument[index] == '"')
                {
                    commandLine.Append('\\', checked(backslashes * 2 + 1));
                    commandLine.Append('"');
                    index++;
                }
                else
                {
                    commandLine.Append('\\', backslashes);
                }
            }
            else
            {
                // A quote with no backslashes before it becomes \".
                if (character == '"')
                {
                    commandLine.Append('\\');
                }
                commandLine.Append(character);
            }
        }

        commandLine.Append('"');
    }

    private static bool DoesNotRequireQuotes(string argument)
    {
        foreach (var character in argument)
        {
            // Only double quotes and whitespace force quoting. Characters such as & or | pass
            // through unchanged.
            if (character == '"' || char.IsWhiteSpace(character))
            {
                return false;
            }
        }

        return true;
    }

    private static void EnsureWithinWindowsLimit(
        int length,
        ProcessStartInfo startInfo)
    {
        // The limit includes the terminator, so the text itself may be at most 32,766 characters.
        if (length >= MaxCharactersIncludingTerminator)
        {
            throw new ArgumentException(
                "Command line exceeds the Windows character limit.",
                nameof(startInfo));
        }
    }
}
