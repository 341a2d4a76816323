namespace Prirelix.Edge.Updater;

/// <summary>
/// Task Scheduler starts the updater as LocalSystem with "--operation-id op_…"; the exit code is
/// the task's last run result.
/// </summary>
internal static class Program
{
    internal const int SucceededExitCode = 0;
    internal const int FailedExitCode = 1;
    internal const int InvalidArgumentsExitCode = 2;
    internal const int RolledBackExitCode = 3;
    internal const int RepairRequiredExitCode = 4;

    internal static int Main(string[] args)
    {
        if (!BootstrapUpdateCommand.TryParse(args, out var operationId))
        {
            return InvalidArgumentsExitCode;
        }

        try
        {
            var runner = new BootstrapUpdateRunner(
                new BootstrapUpdateFileSystem(),
                new ScmBootstrapServiceController(),
                new NamedPipeBootstrapServiceReadinessProbe(),
                new TaskSchedulerBootstrapHostController());
            return ToExitCode(runner.Run(operationId));
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Failures outside the runner's own handling, such as a machine data root that cannot
            // be read, happen before any file is changed.
            return FailedExitCode;
        }
    }

    private static int ToExitCode(BootstrapUpdateResult result) => result switch
    {
        { Succeeded: true } => SucceededExitCode,
        { RolledBack: true } => RolledBackExitCode,
        { RequiresRepair: true } => RepairRequiredExitCode,
        _ => FailedExitCode
    };

    private static bool IsFatal(Exception exception) => exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
