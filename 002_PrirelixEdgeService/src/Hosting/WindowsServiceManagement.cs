using System.Diagnostics;
using System.ServiceProcess;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Registers, starts, stops and removes the EDGE Service with the service control manager. The
/// service runs as LocalSystem with an unrestricted service SID, so the per-service SID that the
/// control pipe ACL and module launch rely on is enabled in its token.
/// </summary>
internal static class WindowsServiceManagement
{
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Accepts exactly one of "install-service", "start-service", "stop-service" or
    /// "uninstall-service", ignoring case; any other shape returns false.
    /// </summary>
    internal static bool TryParseCommand(string[] args, out WindowsServiceManagementCommand command)
    {
        command = WindowsServiceManagementCommand.Install;
        if (args is null || args.Length != 1)
        {
            return false;
        }

        switch (args[0].ToLowerInvariant())
        {
            case "install-service":
                command = WindowsServiceManagementCommand.Install;
                return true;
            case "start-service":
                command = WindowsServiceManagementCommand.Start;
                return true;
            case "stop-service":
                command = WindowsServiceManagementCommand.Stop;
                return true;
            case "uninstall-service":
                command = WindowsServiceManagementCommand.Uninstall;
                return true;
            default:
                return false;
        }
    }

    internal static void Execute(
        WindowsServiceManagementCommand command,
        string executablePath,
        MachineDataPaths paths)
    {
        // The service control manager exists only on Windows.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(paths);
        switch (command)
        {
            case WindowsServiceManagementCommand.Install:
                Install(executablePath, paths);
                return;
            case WindowsServiceManagementCommand.Start:
                Start();
                return;
            case WindowsServiceManagementCommand.Stop:
                Stop();
                return;
            case WindowsServiceManagementCommand.Uninstall:
                Uninstall();
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(command));
        }
    }

    /// <summary>
    /// The registered command line is the quoted executable, followed by <c>--data-root</c> and
    /// the root only when one was given, so the service uses the same tree as this command.
    /// Running install again updates the existing registration.
    /// </summary>
    private static void Install(string executablePath, MachineDataPaths paths)
    {
        var fullPath = Path.GetFullPath(executablePath);
        var commandLine = new ProcessStartInfo(fullPath);
        if (!paths.IsDefaultRoot)
        {
            commandLine.ArgumentList.Add(MachineDataRootArgument.OptionName);
            commandLine.ArgumentList.Add(paths.RootDirectory);
        }

        var binaryPath = WindowsCommandLine.Create(commandLine).ToString();
        var verb = Sc("query", EdgeServiceIdentity.ServiceName) == 0 ? "config" : "create";
        RequireSuccess(Sc(
            verb,
            EdgeServiceIdentity.ServiceName,
            "binPath=", binaryPath,
            "start=", "auto",
            "obj=", "LocalSystem"));
        RequireSuccess(Sc("sidtype", EdgeServiceIdentity.ServiceName, "unrestricted"));
    }

    private static void Start()
    {
        using var controller = new ServiceController(EdgeServiceIdentity.ServiceName);
        if (controller.Status != ServiceControllerStatus.Running)
        {
            controller.Start();
        }

        controller.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
    }

    private static void Stop()
    {
        using var controller = new ServiceController(EdgeServiceIdentity.ServiceName);
        if (controller.Status != ServiceControllerStatus.Stopped)
        {
            controller.Stop();
        }

        controller.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
    }

    /// <summary>
    /// A missing service is ignored, so uninstalling twice succeeds; a running service is stopped
    /// before it is deleted.
    /// </summary>
    private static void Uninstall()
    {
        if (Sc("query", EdgeServiceIdentity.ServiceName) != 0)
        {
            return;
        }

        Stop();
        RequireSuccess(Sc("delete", EdgeServiceIdentity.ServiceName));
    }

    private static int Sc(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException();
        // Output is drained before waiting, so a full pipe cannot block sc.exe.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    private static void RequireSuccess(int exitCode)
    {
        if (exitCode != 0)
        {
            throw new InvalidOperationException("edge.service.registrationFailed");
        }
    }
}
