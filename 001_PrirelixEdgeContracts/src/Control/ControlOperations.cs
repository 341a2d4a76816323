namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Names the user-bridge operations supported by the trusted edge runtime.
/// </summary>
public static class ControlOperations
{
    /// <summary>Gets current edge runtime status.</summary>
    public const string RuntimeStatusGet = "runtime.status.get";

    /// <summary>Lists managed edge modules.</summary>
    public const string RuntimeModulesList = "runtime.modules.list";

    /// <summary>Gets active and staged release metadata.</summary>
    public const string RuntimeReleaseGet = "runtime.release.get";

    /// <summary>Gets runtime update state metadata.</summary>
    public const string RuntimeUpdateStatus = "runtime.update.status";

    /// <summary>Gets recent runtime diagnostics events.</summary>
    public const string RuntimeDiagnosticsSummary = "runtime.diagnostics.summary";

    /// <summary>Subscribes to runtime lifecycle events.</summary>
    public const string RuntimeEventsSubscribe = "runtime.events.subscribe";

    /// <summary>Restarts all runtime-managed modules.</summary>
    public const string RuntimeRestart = "runtime.restart";

    /// <summary>Restarts one runtime-managed module.</summary>
    public const string ModuleRestart = "module.restart";

    /// <summary>Collects a redacted support diagnostics bundle.</summary>
    public const string RuntimeDiagnosticsCollect = "runtime.diagnostics.collect";

    /// <summary>Ingests a redacted front-end diagnostics snapshot.</summary>
    public const string RuntimeDiagnosticsFrontend = "runtime.diagnostics.frontend";

    /// <summary>Gets a typed runtime dashboard snapshot.</summary>
    public const string RuntimeOverviewGet = "runtime.overview.get";

    /// <summary>Gets typed edge runtime settings.</summary>
    public const string RuntimeSettingsGet = "runtime.settings.get";

    /// <summary>Applies typed edge runtime settings.</summary>
    public const string RuntimeSettingsApply = "runtime.settings.apply";

    /// <summary>Applies a staged or approved release.</summary>
    public const string RuntimeReleaseApplyStaged = "runtime.release.apply-staged";

    /// <summary>Rolls back to the previous release.</summary>
    public const string RuntimeReleaseRollback = "runtime.release.rollback";

    /// <summary>Runs safe edge runtime repair.</summary>
    public const string RuntimeRepair = "runtime.repair";

    /// <summary>
    /// Every operation constant must also be listed here, or IsDefined and All will not recognize
    /// it.
    /// </summary>
    private static readonly string[] Values =
    [
        RuntimeStatusGet,
        RuntimeModulesList,
        RuntimeReleaseGet,
        RuntimeUpdateStatus,
        RuntimeDiagnosticsSummary,
        RuntimeEventsSubscribe,
        RuntimeRestart,
        ModuleRestart,
        RuntimeDiagnosticsCollect,
        RuntimeDiagnosticsFrontend,
        RuntimeOverviewGet,
        RuntimeSettingsGet,
        RuntimeSettingsApply,
        RuntimeReleaseApplyStaged,
        RuntimeReleaseRollback,
        RuntimeRepair
    ];

    /// <summary>
    /// Ordinal lookup means operation names match only with exact case, for example
    /// "Runtime.Restart" is unknown.
    /// </summary>
    private static readonly HashSet<string> Known = new(Values, StringComparer.Ordinal);

    /// <summary>Gets every operation known by this contract version.</summary>
    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(Values);

    /// <summary>Checks whether an operation belongs to this contract version.</summary>
    public static bool IsDefined(string operation)
    {
        // Null is treated as unknown instead of throwing.
        return operation is not null && Known.Contains(operation);
    }
}
