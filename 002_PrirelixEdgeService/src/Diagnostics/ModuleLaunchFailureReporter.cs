/*
 * Turns a launch failure category into one structured event sent through the injected
 * StructuredLogger. The level, operation and result values are fixed, the module id is passed
 * through as given, and a switch over the category chooses the code.
 */
using Prirelix.Edge.Contracts.Diagnostics;
using Prirelix.Edge.Service.Supervision.Orchestration;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Diagnostics;

/// <summary>
/// Logs a module launch failure as an ERROR record naming the module and a stable error code for
/// the coarse category, never exception text. The supervisor swallows a failing write.
/// </summary>
internal sealed class ModuleLaunchFailureReporter : IModuleLaunchFailureReporter
{
    private readonly StructuredLogger logger;

    public ModuleLaunchFailureReporter(StructuredLogger logger)
    {
        // A logger is required, so a null one fails at construction rather than at the first
        // failure report.
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// ErrorCode runs before the event is built and written, so an unmapped category throws from
    /// Report and writes no record.
    /// </summary>
    public void Report(string moduleId, ModuleProcessLaunchFailureCategory category) => logger.Write(new StructuredLogEvent(
        StructuredLogValue.SafeMetadata("ERROR"),
        StructuredLogValue.SafeMetadata("module.launch"),
        StructuredLogValue.SafeMetadata(moduleId),
        StructuredLogValue.SafeMetadata("failure"),
        StructuredLogValue.SafeMetadata(ErrorCode(category)),
        StructuredLogValue.SafeMetadata("")));

    /// <summary>
    /// Each of the four named categories maps to one fixed code; for example, ProcessCreationFailed
    /// gives "MODULE_LAUNCH_PROCESS_CREATION_FAILED". Any other value, such as an integer cast to
    /// the enum, throws instead of producing an invented code.
    /// </summary>
    private static string ErrorCode(ModuleProcessLaunchFailureCategory category) => category switch
    {
        ModuleProcessLaunchFailureCategory.SecurityBoundaryUnavailable => "MODULE_LAUNCH_SECURITY_BOUNDARY_UNAVAILABLE",
        ModuleProcessLaunchFailureCategory.SecurityIdentityUnavailable => "MODULE_LAUNCH_SECURITY_IDENTITY_UNAVAILABLE",
        ModuleProcessLaunchFailureCategory.ExecutionContextUnavailable => "MODULE_LAUNCH_EXECUTION_CONTEXT_UNAVAILABLE",
        ModuleProcessLaunchFailureCategory.ProcessCreationFailed => "MODULE_LAUNCH_PROCESS_CREATION_FAILED",
        _ => throw new ArgumentOutOfRangeException(nameof(category)),
    };
}
