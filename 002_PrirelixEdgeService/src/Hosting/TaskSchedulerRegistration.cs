/*
 * Registers or removes a Windows Task Scheduler task that starts the edge host executable at user
 * logon, chosen by command-line arguments. TryParseCommand recognizes the two verbs, and Execute
 * checks the platform and dispatches to Install or Uninstall. Both go through WithTaskService,
 * which creates and connects the Task Scheduler COM object late-bound, runs the callback, then
 * releases the object even if the callback throws.
 */
using System.Runtime.InteropServices;

namespace Prirelix.Edge.Service.Hosting;

internal static class TaskSchedulerRegistration
{
    private const int FileNotFoundHResult = unchecked((int)0x80070002);
    private const int TaskCreateOrUpdate = 6;
    private const int TaskLogonGroup = 4;
    private const int TaskRunLevelLua = 0;
    private const int TaskTriggerLogon = 9;
    private const int TaskActionExec = 0;

    /// <summary>
    /// Accepts only "install-host-task &lt;path&gt;" or "uninstall-host-task", case-insensitively;
    /// anything else returns false with default out values, so callers must check the result before
    /// calling Execute.
    /// </summary>
    internal static bool TryParseCommand(
        string[] args,
        out TaskSchedulerRegistrationCommand command,
        out string? edgeHostExecutablePath)
    {
        command = TaskSchedulerRegistrationCommand.InstallHostTask;
        edgeHostExecutablePath = null;

        if (args.Length == 2 && string.Equals(args[0], "install-host-task", StringComparison.OrdinalIgnoreCase))
        {
            command = TaskSchedulerRegistrationCommand.InstallHostTask;
            edgeHostExecutablePath = args[1];
            return true;
        }

        if (args.Length == 1 && string.Equals(args[0], "uninstall-host-task", StringComparison.OrdinalIgnoreCase))
        {
            command = TaskSchedulerRegistrationCommand.UninstallHostTask;
            return true;
        }

        return false;
    }

    internal static void Execute(TaskSchedulerRegistrationCommand command, string? edgeHostExecutablePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        switch (command)
        {
            case TaskSchedulerRegistrationCommand.InstallHostTask:
                // Parsing never yields a null install path, so this guards direct callers only.
                Install(edgeHostExecutablePath ?? throw new ArgumentNullException(nameof(edgeHostExecutablePath)));
                return;
            case TaskSchedulerRegistrationCommand.UninstallHostTask:
                Uninstall();
                return;
        }
    }

    private static void Install(string edgeHostExecutablePath)
    {
        // Stores an absolute path in the task, since a relative one would be resolved against
        // whatever directory the task later starts in.
        var fullPath = Path.GetFullPath(edgeHostExecutablePath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("EdgeHost executable was not found.", fullPath);
        }

        WithTaskService(service =>
        {
            dynamic taskFolder = service.GetFolder("\\");
            dynamic definition = service.NewTask(0);

            var principal = definition.Principal;
            principal.LogonType = TaskLogonGroup;
            principal.RunLevel = TaskRunLevelLua;
            // Group logon with the built-in Users SID and least-privilege run level lets the task
            // run, unelevated, for any member of that group.
            principal.GroupId = "S-1-5-32-545";

            var trigger = definition.Triggers.Create(TaskTriggerLogon);
            // A null user id makes the logon trigger fire for every user, not one account.
            trigger.UserId = null;

            var action = definition.Actions.Create(TaskActionExec);
            action.Path = fullPath;

            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;

            // Create-or-update lets a repeated install overwrite the existing task; no user or
            // password is passed because the group principal supplies the identity.
            taskFolder.RegisterTaskDefinition(
                "Prirelix.Edge.Host",
                definition,
                TaskCreateOrUpdate,
                null,
                null,
                TaskLogonGroup,
                "");
        });
    }

    private static void Uninstall()
    {
        WithTaskService(service =>
        {
            dynamic taskFolder = service.GetFolder("\\");
            try
            {
                // A missing task is ignored so uninstall can be repeated; other errors still
                // propagate.
                taskFolder.DeleteTask("Prirelix.Edge.Host", 0);
            }
            catch (Exception ex) when (ex.HResult == FileNotFoundHResult)
            {
            }
        });
    }

    private static void WithTaskService(Action<dynamic> action)
    {
        var type = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new PlatformNotSupportedException("Task Scheduler COM service is unavailable.");
        var service = Activator.CreateInstance(type);
        try
        {
            dynamic taskService = service!;
            taskService.Connect();
            action(taskService);
        }
        finally
        {
            Marshal.ReleaseComObject(service!);
        }
    }
}
