using System.Security.AccessControl;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Creates the machine data tree that <see cref="MachineDataPaths"/> names. On Windows the root
/// first gets a protected DACL that grants full control only to SYSTEM and Administrators and is
/// inherited by everything below it, the same principals the updater task's SDDL admits.
/// </summary>
internal static class MachineDataProvisioning
{
    private const string RootSddl = "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";

    /// <summary>
    /// Accepts exactly "provision-machine-data", ignoring case; any other shape returns false.
    /// </summary>
    internal static bool TryParseCommand(string[] args) =>
        args is not null &&
        args.Length == 1 &&
        string.Equals(args[0], "provision-machine-data", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Existing directories are kept, so running the command again only restores what is
    /// missing and reapplies the root's protection.
    /// </summary>
    internal static void Execute(MachineDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        Directory.CreateDirectory(paths.RootDirectory);
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(RootSddl, AccessControlSections.Access);
            new DirectoryInfo(paths.RootDirectory).SetAccessControl(security);
        }

        foreach (var directory in paths.Directories)
        {
            Directory.CreateDirectory(directory);
        }
    }
}
