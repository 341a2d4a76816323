/*
 * Registers or removes a Windows Task Scheduler task that runs the updater executable as SYSTEM,
 * driven by a command-line verb. TryParseCommand turns the arguments into a command and an
 * optional path, and Execute then runs Install or Uninstall. Both go through WithTaskService,
 * which creates and connects the late-bound Schedule.Service COM object, hands it to the callback
 * and releases it afterwards. Install registers only the path that matches
 * BootstrapUpdaterTaskIdentity's expected location.
 */
namespace Prirelix.Edge.Service.Hosting;

using System.Runtime.InteropServices;
using System.Security.Principal;

/// <summary>
/// Canonical Scheduler Service task registration for the bootstrap updater. This startup-only
/// command keeps ordinary logons from owning the registration and leaves ordinary service startup
/// unable to write SYSTEM Task Scheduler state.
/// </summary>
internal static class BootstrapUpdaterTaskRegistration
{
    /// <summary>
    /// HRESULT form of the Win32 file-not-found error. Uninstall ignores it, so removing a task
    /// that does not exist still succeeds.
    /// </summary>
    private const int FileNotFoundHResult = unchecked((int)0x80070002);
    /// <summary>
    /// Task Scheduler 2.0 enumeration values, passed as plain ints because the COM object is
    /// reached through dynamic.
    /// </summary>
    private const int TaskCreateOrUpdate = 6;
    private const int TaskLogonServiceAccount = 5;
    private const int TaskRunLevelHighest = 1;
    private const int TaskActionExec = 0;
    private const int TaskInstancesIgnoreNew = 2;

    /// <summary>
    /// Accepts only "install-updater-task &lt;path&gt;" or a lone "uninstall-updater-task". Null
    /// args, extra arguments or any other verb return false, leaving Install and a null path in the
    /// outputs, so callers must check the result.
    /// </summary>
    internal static bool TryParseCommand(
        string[] args,
        out BootstrapUpdaterTaskRegistrationCommand command,
        out string? updaterExecutablePath)
    {
        command = BootstrapUpdaterTaskRegistrationCommand.Install;
        updaterExecutablePath = null;
        if (args is not null && args.Length == 2 && args[0] == "install-updater-task")
        {
            command = BootstrapUpdaterTaskRegistrationCommand.Install;
            updaterExecutablePath = args[1];
            return true;
        }

        if (args is not null && args.Length == 1 && args[0] == "uninstall-updater-task")
        {
            command = BootstrapUpdaterTaskRegistrationCommand.Uninstall;
            return true;
        }

        return false;
    }

    internal static void Execute(BootstrapUpdaterTaskRegistrationCommand command, string? updaterExecutablePath)
    {
        // Checked before any COM activation is attempted.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        switch (command)
        {
            case BootstrapUpdaterTaskRegistrationCommand.Install:
                // Install with a null path throws here rather than reaching Install.
                Install(
                    updaterExecutablePath ??
                    throw new ArgumentNullException(nameof(updaterExecutablePath)));
                break;
            case BootstrapUpdaterTaskRegistrationCommand.Uninstall:
                Uninstall();
                break;
        }
    }

    private static void Install(string updaterExecutablePath)
    {
        // The full path is compared case-insensitively with the expected path. It must also exist
        // and have no reparse point along it, and every failure is reported as
        // FileNotFoundException.
        var path = Path.GetFullPath(updaterExecutablePath);
        var expected = BootstrapUpdaterTaskIdentity.ResolveExpectedExecutablePath();
        if (!string.Equals(
                path,
                expected,
                StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path) ||
            BootstrapUpdaterTaskIdentity.PathContainsReparsePoint(path))
            throw new FileNotFoundException(
                "The canonical updater executable is unavailable.",
                path);
        WithTaskService(service =>
        {
            dynamic folder = service.GetFolder("\\");
            dynamic definition = service.NewTask(0);
            definition.Principal.UserId = "SYSTEM";
            definition.Principal.LogonType = TaskLogonServiceAccount;
            definition.Principal.RunLevel = TaskRunLevelHighest;
            definition.Settings.Enabled = true;
            definition.Settings.AllowDemandStart = true;
            // While an instance is running, further start requests are dropped.
            definition.Settings.MultipleInstances = TaskInstancesIgnoreNew;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            dynamic action = definition.Actions.Create(TaskActionExec);
            action.Path = path;
            // Task Scheduler fills $(Arg0) with the first parameter given when the task is started
            // on demand.
            action.Arguments = "--operation-id \"$(Arg0)\"";
            action.WorkingDirectory = Path.GetDirectoryName(path);
            // CreateOrUpdate replaces any existing task of this name. The SDDL grants full access
            // only to SYSTEM and built-in Administrators.
            folder.RegisterTaskDefinition(
                "Prirelix.Edge.Updater",
                definition,
                TaskCreateOrUpdate,
                "SYSTEM",
                null,
                TaskLogonServiceAccount,
                "D:P(A;;FA;;;SY)(A;;FA;;;BA)");
        });
    }

    private static void Uninstall()
    {
        WithTaskService(service =>
        {
            dynamic folder = service.GetFolder("\\");
            try
            {
                folder.DeleteTask("Prirelix.Edge.Updater", 0);
            }
            catch (Exception ex) when (ex.HResult == FileNotFoundHResult)
            {
            }
        });
    }

    private static void WithTaskService(Action<dynamic> action)
    {
        // A ProgID lookup binds the COM class at run time, so no interop assembly is needed.
        var type = Type.GetTypeFromProgID("Schedule.Service") ??
            throw new PlatformNotSupportedException("Task Scheduler COM service is unavailable.");
        dynamic service = Activator.CreateInstance(type)!;
        try
        {
            // Connect with no arguments targets the local machine as the current user.
            service.Connect();
            action(service);
        }
        finally
        {
            // Runs even when the callback throws, so the COM reference is always released.
            Marshal.ReleaseComObject(service);
        }
    }
}
