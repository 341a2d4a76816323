/*
 * Stops and restarts the Windows Task Scheduler task that runs the edge host around an update,
 * using late-bound COM calls to the Schedule.Service object. Both public methods go through
 * WithValidatedTask, which loads the task by name and checks its principal, trigger and action
 * against a fixed contract before it hands the registered task to a callback that polls its state.
 * Task state alone is not relied on: HasExpectedHostProcess also checks running processes by image
 * path. RestartAfterUpdate starts the task only when its flag is true, which matches the value
 * StopForUpdate returns.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Prirelix.Edge.Updater;

internal sealed class TaskSchedulerBootstrapHostController : IBootstrapHostController
{
    private const string TaskName = "Prirelix.Edge.Host";
    /// <summary>
    /// These codes are compared against the Task Scheduler properties after each is cast to int.
    /// </summary>
    private const int TaskStateDisabled = 1;
    private const int TaskStateQueued = 2;
    private const int TaskStateReady = 3;
    private const int TaskStateRunning = 4;
    private const int TaskLogonGroup = 4;
    private const int TaskRunLevelLua = 0;
    private const int TaskTriggerLogon = 9;
    private const int TaskActionExec = 0;

    /// <summary>
    /// Returns true after stopping a running task and seeing the host exit, and false when the task
    /// was already idle with no host process. It throws for any other state or when the timeout
    /// passes.
    /// </summary>
    public bool StopForUpdate(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        return WithValidatedTask(task =>
        {
            dynamic dynamicTask = task;
            switch ((int)dynamicTask.State)
            {
                // An idle task whose host process is still alive is treated as invalid. With no
                // host process there is nothing to stop, so false is returned.
                case TaskStateDisabled or TaskStateReady:
                    if (HasExpectedHostProcess())
                    {
                        throw new InvalidOperationException("edge.bootstrap.hostTaskStateInvalid");
                    }

                    return false;
                case TaskStateRunning:
                    // Stop is requested only once, and the loop below then waits on a single
                    // deadline.
                    dynamicTask.Stop(0);
                    // Both waits share this deadline. With a 5 s timeout and the task idle after 1
                    // s, the host process has about 4 s left to exit.
                    var deadline = DateTimeOffset.UtcNow + timeout;
                    while (true)
                    {
                        switch ((int)dynamicTask.State)
                        {
                            case TaskStateDisabled or TaskStateReady:
                                // Task state and process lifetime are checked separately, so after
                                // the task reports idle the process is polled every 100 ms until
                                // it is gone or the deadline passes.
                                while (HasExpectedHostProcess() &&
                                    DateTimeOffset.UtcNow < deadline)
                                {
                                    Thread.Sleep(TimeSpan.FromMilliseconds(100));
                                }

                                if (HasExpectedHostProcess())
                                {
                                    throw new TimeoutException();
                                }

                                return true;
                            case TaskStateQueued or TaskStateRunning:
                                break;
                            default:
                                throw new InvalidOperationException(
                                    "edge.bootstrap.hostTaskStateInvalid");
                        }

                        Thread.Sleep(TimeSpan.FromMilliseconds(250));

                        // This check runs after the sleep, so the state is read at least once
                        // after Stop even with a very short timeout.
                        if (DateTimeOffset.UtcNow >= deadline)
                        {
                            throw new TimeoutException();
                        }
                    }
                // Queued or any unlisted state at entry is rejected before anything is stopped.
                default:
                    throw new InvalidOperationException("edge.bootstrap.hostTaskStateInvalid");
            }
        });
    }

    public void RestartAfterUpdate(bool wasRunning, TimeSpan timeout)
    {
        // When nothing was stopped, nothing is restarted, and the timeout is not validated in this
        // case.
        if (!wasRunning)
        {
            return;
        }

        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        WithValidatedTask<object?>(task =>
        {
            dynamic dynamicTask = task;
            // Only a Ready task is started. A disabled, queued or still running task fails here.
            if ((int)dynamicTask.State != TaskStateReady)
            {
                throw new InvalidOperationException("edge.bootstrap.hostTaskStateInvalid");
            }

            // Run with an empty parameter string returns a running-task object. A null result
            // counts as a start failure, and the object is released at once otherwise.
            object? run = dynamicTask.Run(string.Empty);
            if (run is null)
            {
                throw new InvalidOperationException("edge.bootstrap.hostTaskStartFailed");
            }

            Marshal.FinalReleaseComObject(run);

            var deadline = DateTimeOffset.UtcNow + timeout;
            while (true)
            {
                switch ((int)dynamicTask.State)
                {
                    // Success needs both the Running state and a host process at the expected
                    // path. Queued and Ready are waited on, as is Running before the process
                    // appears.
                    case TaskStateRunning when HasExpectedHostProcess():
                        return null;
                    case TaskStateQueued or TaskStateReady or TaskStateRunning:
                        break;
                    default:
                        throw new InvalidOperationException("edge.bootstrap.hostTaskStateInvalid");
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(250));

                if (DateTimeOffset.UtcNow >= deadline)
                {
                    throw new TimeoutException();
                }
            }
        });
    }

    /// <summary>
    /// Calls action with the registered task only after the task matches the expected contract, and
    /// releases each COM object it obtained whether the call succeeds or throws.
    /// </summary>
    private static T WithValidatedTask<T>(Func<object, T> action)
    {
        Type type =
            Type.GetTypeFromProgID("Schedule.Service") ??
            throw new PlatformNotSupportedException("Task Scheduler COM service is unavailable.");
        // These are declared before the try so the finally block can release whatever was obtained
        // before a failure. ReleaseComObject skips nulls.
        dynamic? service = null;
        dynamic? folder = null;
        dynamic? task = null;
        dynamic? definition = null;
        dynamic? principal = null;
        dynamic? triggers = null;
        dynamic? actions = null;
        dynamic? taskAction = null;
        dynamic? taskTrigger = null;

        try
        {
            dynamic dynamicService = Activator.CreateInstance(type)!;
            service = dynamicService;
            dynamicService.Connect();
            folder = dynamicService.GetFolder("\\");
            task = folder.GetTask(TaskName);
            definition = task.Definition;
            principal = definition.Principal;
            triggers = definition.Triggers;
            actions = definition.Actions;

            // The principal must use the group logon type at the LUA run level for the built-in
            // Users group, and the task must have exactly one trigger and one action.
            if ((int)principal.LogonType != TaskLogonGroup ||
                (int)principal.RunLevel != TaskRunLevelLua ||
                !IsBuiltinUsersPrincipal((string)principal.GroupId) ||
                (int)triggers.Count != 1 ||
                (int)actions.Count != 1)
            {
                throw new InvalidOperationException("edge.bootstrap.hostTaskContractInvalid");
            }

            // The Task Scheduler collections are indexed from 1.
            taskTrigger = triggers.Item(1);
            taskAction = actions.Item(1);
            string expectedExecutable = ResolveExpectedHostExecutable();
            // The trigger must be a logon trigger with an empty UserId. The action must be an exec
            // action with no arguments or working directory that points at the expected
            // executable. File.Exists comes before PathContainsReparsePoint, because that method's
            // attribute reads need every path component to exist.
            if ((int)taskTrigger.Type != TaskTriggerLogon ||
                !string.IsNullOrEmpty((string)taskTrigger.UserId) ||
                (int)taskAction.Type != TaskActionExec ||
                !File.Exists(expectedExecutable) ||
                PathContainsReparsePoint(expectedExecutable) ||
                !string.Equals(
                    Path.GetFullPath((string)taskAction.Path),
                    expectedExecutable,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty((string)taskAction.Arguments) ||
                !string.IsNullOrEmpty((string)taskAction.WorkingDirectory))
            {
                throw new InvalidOperationException("edge.bootstrap.hostTaskContractInvalid");
            }

            // The callback's COM calls run while all of these references are still held.
            return action(task);
        }
        finally
        {
            ReleaseComObject(taskAction);
            ReleaseComObject(actions);
            ReleaseComObject(taskTrigger);
            ReleaseComObject(triggers);
            ReleaseComObject(principal);
            ReleaseComObject(definition);
            ReleaseComObject(task);
            ReleaseComObject(folder);

            // The service is always a COM object here, so it is released directly without the
            // IsComObject check.
            if (service is not null)
            {
                Marshal.FinalReleaseComObject(service);
            }
        }
    }

    /// <summary>
    /// Accepts either a SID string starting with "S-" or an account name, which is translated to a
    /// SID, and compares the result with the BuiltinUsersSid well-known SID. Blank input, malformed
    /// SIDs and unmapped names return false instead of throwing.
    /// </summary>
    internal static bool IsBuiltinUsersPrincipal(string principal)
    {
        if (string.IsNullOrWhiteSpace(principal))
        {
            return false;
        }

        try
        {
            var sid = principal.StartsWith("S-", StringComparison.OrdinalIgnoreCase)
                ? new System.Security.Principal.SecurityIdentifier(principal)
                : (System.Security.Principal.SecurityIdentifier)
                    new System.Security.Principal.NTAccount(principal)
                        .Translate(typeof(System.Security.Principal.SecurityIdentifier));
            return sid.IsWellKnown(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            System.Security.Principal.IdentityNotMappedException or
            SystemException)
        {
            return false;
        }
    }

    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }

    /// <summary>
    /// Walks from the full path up to the drive root, for example the exe, then Prirelix.Edge.Host,
    /// Edge, Prirelix, Program Files and C:\. It returns true at the first component with the
    /// ReparsePoint attribute, and GetDirectoryName returns null past the root, which ends the
    /// loop.
    /// </summary>
    private static bool PathContainsReparsePoint(string path)
    {
        string? current = Path.GetFullPath(path);
        while (current is not null)
        {
            if ((File.GetAttributes(current) &
                    FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }

            current = Path.GetDirectoryName(current);
        }

        return false;
    }

    /// <summary>
    /// Returns true if at least one process with the host's name runs from the expected image. A
    /// process whose image path differs or cannot be read throws instead.
    /// </summary>
    private static bool HasExpectedHostProcess()
    {
        string expected = ResolveExpectedHostExecutable();
        bool found = false;
        // Process names carry no extension, so TaskName matches Prirelix.Edge.Host.exe. Any
        // same-named process whose image is elsewhere is treated as an identity failure and
        // throws; nothing is counted or skipped.
        foreach (Process process in Process.GetProcessesByName(TaskName))
        {
            using (process)
            {
                string? actual;
                // Reading MainModule can fail once a process has exited during enumeration. Only
                // such failures on exited processes are skipped, and all others propagate.
                try
                {
                    actual = process.MainModule?.FileName;
                }
                catch (Exception exception) when (
                    CanIgnoreExitedProcessInspectionFailure(
                        exception,
                        process.HasExited))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(actual) ||
                    !string.Equals(
                        Path.GetFullPath(actual),
                        expected,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("edge.bootstrap.hostProcessIdentityInvalid");
                }

                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// True only for an exited process with an InvalidOperationException or Win32Exception, so a
    /// failure on a live process is never ignored.
    /// </summary>
    internal static bool CanIgnoreExitedProcessInspectionFailure(
        Exception exception,
        bool hasExited) =>
        hasExited &&
        exception is InvalidOperationException or System.ComponentModel.Win32Exception;

    /// <summary>
    /// Builds Program Files\Prirelix\Edge\Prirelix.Edge.Host\Prirelix.Edge.Host.exe. The task
    /// action check, the reparse-point walk and process matching all compare against this path.
    /// </summary>
    private static string ResolveExpectedHostExecutable() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Prirelix",
            "Edge",
            TaskName,
            "Prirelix.Edge.Host.exe");
}
