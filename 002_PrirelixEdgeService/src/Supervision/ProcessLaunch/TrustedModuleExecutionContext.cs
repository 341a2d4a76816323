/*
 * Holds the module id, executable path, working directory and environment from which a launch plan
 * is built. The constructor only rejects nulls; path and environment rules are enforced later, by
 * ModuleProcessLaunchPlan.Create.
 */
using System.Collections.ObjectModel;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Curated paths and environment selected by the service manifest layer.
/// Release manifest contents never choose these values.
/// </summary>
internal sealed class TrustedModuleExecutionContext
{
    internal TrustedModuleExecutionContext(
        string moduleId,
        string executablePath,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment)
    {
        ModuleId = moduleId ?? throw new ArgumentNullException(nameof(moduleId));
        ExecutablePath = executablePath ?? throw new ArgumentNullException(nameof(executablePath));
        WorkingDirectory = workingDirectory ?? throw new ArgumentNullException(nameof(workingDirectory));
        ArgumentNullException.ThrowIfNull(environment);
        // The environment is copied into a new ordinal dictionary, so later changes to the
        // caller's dictionary do not reach this context. Keys that differ only in case stay
        // separate here and are rejected during plan creation.
        Environment = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(environment, StringComparer.Ordinal));
    }

    internal string ModuleId { get; }

    internal string ExecutablePath { get; }

    internal string WorkingDirectory { get; }

    internal IReadOnlyDictionary<string, string> Environment { get; }
}
