/*
 * Checks that a release module and a trusted execution context agree, validates the context's
 * paths, the module's arguments and the context's environment, and freezes the result into an
 * immutable plan. Create is the only way to build a plan. On rejected input it throws
 * ModuleProcessLaunchException with InvalidExecutionContext, InvalidArguments or
 * InvalidEnvironment. CreateStartInfo then turns the plan into a ProcessStartInfo with no shell,
 * no window, no redirected streams and an environment made only of the plan's entries. The private
 * arrays feed CreateStartInfo, while the read-only properties expose the same values for
 * inspection.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Merges release arguments with one trusted execution context, then exposes a secret-safe start plan.
/// </summary>
internal sealed class ModuleProcessLaunchPlan
{
    /// <summary>
    /// CreateStartInfo reads from these arrays. Arguments wraps the same array rather than copying
    /// it.
    /// </summary>
    private readonly string[] arguments;
    private readonly KeyValuePair<string, string>[] environment;

    private ModuleProcessLaunchPlan(
        string moduleId,
        string executablePath,
        string workingDirectory,
        string logsDirectory,
        string[] arguments,
        KeyValuePair<string, string>[] environment)
    {
        ModuleId = moduleId;
        ExecutablePath = executablePath;
        WorkingDirectory = workingDirectory;
        LogsDirectory = logsDirectory;
        this.arguments = arguments;
        this.environment = environment;
        Arguments = Array.AsReadOnly(arguments);
        // ToDictionary would throw on duplicate keys, but Create has already rejected names that
        // repeat ignoring case, so every key here is unique.
        Environment = new ReadOnlyDictionary<string, string>(
            environment.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal));
    }

    internal string ModuleId { get; }

    internal string ExecutablePath { get; }

    internal string WorkingDirectory { get; }

    internal string LogsDirectory { get; }

    internal IReadOnlyList<string> Arguments { get; }

    internal IReadOnlyDictionary<string, string> Environment { get; }

    internal static ModuleProcessLaunchPlan Create(
        WindowsModuleV1 module,
        TrustedModuleExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(module);
        ArgumentNullException.ThrowIfNull(context);

        // The comparison is ordinal and case-sensitive, so a context issued for another module id,
        // or for an id differing only in case, is rejected.
        if (!string.Equals(module.Id, context.ModuleId, StringComparison.Ordinal))
        {
            throw Failure(ModuleProcessLaunchFailureReason.InvalidExecutionContext);
        }

        // The executable path must not end in a directory separator, while the working directory
        // may.
        ValidateCanonicalAbsolutePath(context.ExecutablePath, allowDirectory: false);
        ValidateCanonicalAbsolutePath(context.WorkingDirectory, allowDirectory: true);

        // Logs go under PRIRELIX_DATA_ROOT when that variable is set, otherwise under the working
        // directory. For example, a data root of C:\data gives C:\data\logs. The combined path
        // must itself pass the canonical check.
        var logsDirectory = context.Environment.TryGetValue(
            "PRIRELIX_DATA_ROOT",
            out var dataRoot)
            ? Path.Combine(dataRoot, "logs")
            : Path.Combine(context.WorkingDirectory, "logs");
        ValidateCanonicalAbsolutePath(logsDirectory, allowDirectory: true);

        // Arguments come from the release module. Null values and embedded NUL characters are the
        // only argument content rejected here.
        var arguments = module.Arguments.ToArray();
        if (arguments.Any(argument => argument is null || argument.Contains('\0')))
        {
            throw Failure(ModuleProcessLaunchFailureReason.InvalidArguments);
        }

        // The environment is snapshotted into an array that the plan then owns.
        var environment = context.Environment.ToArray();
        ValidateEnvironment(environment);

        return new ModuleProcessLaunchPlan(
            module.Id,
            context.ExecutablePath,
            context.WorkingDirectory,
            logsDirectory,
            arguments,
            environment);
    }

    internal ProcessStartInfo CreateStartInfo()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = ExecutablePath,
            WorkingDirectory = WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
        };
        // ProcessStartInfo starts with a copy of the current process environment. Clearing it
        // first means the child sees only the plan's variables and inherits none from the service.
        startInfo.Environment.Clear();
        foreach (var pair in environment)
        {
            startInfo.Environment.Add(pair.Key, pair.Value);
        }

        // ArgumentList is used instead of the raw Arguments string, so each value stays one
        // argument.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    private static void ValidateCanonicalAbsolutePath(string path, bool allowDirectory)
    {
        // Rejects blank paths, NUL characters, double quotes, and any path that is not fully
        // qualified, such as a relative path or a drive-relative one like C:foo.
        if (string.IsNullOrWhiteSpace(path) ||
            path.Contains('\0') ||
            path.Contains('"') ||
            !Path.IsPathFullyQualified(path))
        {
            throw Failure(ModuleProcessLaunchFailureReason.InvalidExecutionContext);
        }

        string normalized;
        try
        {
            normalized = Path.GetFullPath(path);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw Failure(ModuleProcessLaunchFailureReason.InvalidExecutionContext);
        }

        // A path counts as canonical only if GetFullPath returns it unchanged, ignoring case. For
        // example, C:\app\..\bin\x.exe normalizes to C:\bin\x.exe and is rejected. A trailing
        // separator on an executable path is also rejected.
        if (!string.Equals(path, normalized, StringComparison.OrdinalIgnoreCase) ||
            (!allowDirectory && Path.EndsInDirectorySeparator(path)))
        {
            throw Failure(ModuleProcessLaunchFailureReason.InvalidExecutionContext);
        }
    }

    private static void ValidateEnvironment(
        IReadOnlyList<KeyValuePair<string, string>> environment)
    {
        // Names are compared ignoring case, as Windows treats them, so PATH and Path together fail
        // as duplicates. Keys that are empty or contain '=' or NUL are rejected, as are null
        // values and values containing NUL.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in environment)
        {
            if (string.IsNullOrEmpty(pair.Key) ||
                pair.Key.Contains('=') ||
                pair.Key.Contains('\0') ||
                pair.Value is null ||
                pair.Value.Contains('\0') ||
                !names.Add(pair.Key))
            {
                throw Failure(ModuleProcessLaunchFailureReason.InvalidEnvironment);
            }
        }
    }

    /// <summary>
    /// These exceptions propagate as they are instead of being turned into InvalidExecutionContext.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or
            StackOverflowException or
            AccessViolationException;

    private static ModuleProcessLaunchException Failure(
        ModuleProcessLaunchFailureReason reason) => new(reason);
}
