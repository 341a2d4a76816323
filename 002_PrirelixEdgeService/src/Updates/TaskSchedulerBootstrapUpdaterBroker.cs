/*
 * Starts a preregistered Windows Task Scheduler task that runs an updater executable with an
 * operation ID, but only after checking that the task matches a fixed contract. Run validates the
 * ID and the updater path, then connects to the Task Scheduler COM service and reads the
 * root-folder task. It then checks the task's principal, triggers, single action and DACL in turn.
 * Any mismatch throws an InvalidOperationException carrying a code string before RunTask is
 * reached, and the scheduler COM object is released in a finally block either way.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

internal sealed class TaskSchedulerBootstrapUpdaterBroker(string updaterExecutablePath) : IBootstrapUpdaterBroker
{
    /// <summary>
    /// The path is resolved once at construction, so a relative path binds to the current directory
    /// at that moment, and every later comparison uses this full form.
    /// </summary>
    private readonly string updaterExecutablePath = Path.GetFullPath(
        updaterExecutablePath ?? throw new ArgumentNullException(nameof(updaterExecutablePath)));

    public void Run(string operationId)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        // An ID longer than 64 characters is rejected even if LocalOperationId accepts it, and
        // this happens before the scheduler is contacted.
        if (!LocalOperationId.IsValid(operationId) || operationId.Length > 64)
            throw new ArgumentException("Invalid opaque bootstrap operation ID.", nameof(operationId));
        if (!File.Exists(this.updaterExecutablePath)
            || BootstrapUpdaterTaskIdentity.PathContainsReparsePoint(this.updaterExecutablePath))
        {
            throw new InvalidOperationException("edge.bootstrap.updaterExecutableInvalid");
        }
        var schedulerType = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new PlatformNotSupportedException("Task Scheduler COM service is unavailable.");
        dynamic scheduler = Activator.CreateInstance(schedulerType)!;
        try
        {
            scheduler.Connect();
            var folder = scheduler.GetFolder("\\");
            var task = folder.GetTask("Prirelix.Edge.Updater");
            var definition = task.Definition;
            // The task must run as LocalSystem and have no triggers, so it only starts on demand,
            // and it must have exactly one action.
            if (!IsLocalSystemPrincipal((string)definition.Principal.UserId)
                || (int)definition.Principal.RunLevel != 1
                || (int)definition.Triggers.Count != 0
                || (int)definition.Actions.Count != 1)
                throw new InvalidOperationException("edge.bootstrap.taskContractInvalid");
            dynamic action = definition.Actions.Item(1);
            // Paths are compared case-insensitively after normalization, while the arguments must
            // match exactly, so the ID reaches the updater only through the $(Arg0) substitution
            // that Task Scheduler fills from Run's argument.
            if (!string.Equals(Path.GetFullPath((string)action.Path), this.updaterExecutablePath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals((string)action.Arguments, "--operation-id \"$(Arg0)\"", StringComparison.Ordinal)
                || !string.Equals(Path.GetFullPath((string)action.WorkingDirectory),
                    Path.GetDirectoryName(this.updaterExecutablePath)!, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("edge.bootstrap.taskActionInvalid");
            }
            if (!HasOwnerOnlyTaskAcl((string)task.GetSecurityDescriptor(15)))
                throw new InvalidOperationException("edge.bootstrap.taskAclInvalid");
            RunTask(task, operationId);
        }
        finally
        {
            Marshal.ReleaseComObject(scheduler);
        }
    }

    internal static void RunTask(dynamic task, string operationId)
    {
        ArgumentNullException.ThrowIfNull(task);
        // A null result means the task did not start; a returned running-task object is released
        // at once because only the start matters here.
        dynamic? runningTask = task.Run(operationId);
        if (runningTask == null)
            throw new InvalidOperationException("edge.bootstrap.taskStartFailed");
        if (Marshal.IsComObject(runningTask))
            Marshal.FinalReleaseComObject(runningTask);
    }

    internal static bool IsLocalSystemPrincipal(string principal)
    {
        if (string.IsNullOrWhiteSpace(principal))
            return false;
        try
        {
            // Both a SID string and an account name are accepted; a failed lookup or a malformed
            // SID yields false instead of an exception.
            var sid = principal.StartsWith("S-", StringComparison.OrdinalIgnoreCase)
                ? new SecurityIdentifier(principal)
                : (SecurityIdentifier)new NTAccount(principal).Translate(typeof(SecurityIdentifier));
            return sid.IsWellKnown(WellKnownSidType.LocalSystemSid);
        }
        catch (Exception exception) when (exception is IdentityNotMappedException or ArgumentException or SystemException)
        {
            return false;
        }
    }

    internal static bool HasOwnerOnlyTaskAcl(string securityDescriptor)
    {
        var descriptor = new RawSecurityDescriptor(securityDescriptor);
        var discretionary = descriptor.DiscretionaryAcl;
        // Fewer than two entries cannot cover both expected SIDs.
        if (discretionary == null || discretionary.Count < 2)
            return false;
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "S-1-5-18",
            "S-1-5-32-544"
        };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GenericAce ace in discretionary)
        {
            // Any entry that is not a non-inherited allow entry with a nonzero mask for
            // LocalSystem (S-1-5-18) or BUILTIN\Administrators (S-1-5-32-544) fails the whole
            // check.
            if (ace is not CommonAce common
                || common.AceQualifier != AceQualifier.AccessAllowed
                || common.IsInherited
                || common.AccessMask == 0
                || !expected.Contains(common.SecurityIdentifier.Value))
            {
                return false;
            }
            seen.Add(common.SecurityIdentifier.Value);
        }
        // Repeated entries are allowed, but both SIDs must appear; for example, two LocalSystem
        // entries alone leave seen as {S-1-5-18}, so the check returns false.
        return seen.SetEquals(expected);
    }
}
