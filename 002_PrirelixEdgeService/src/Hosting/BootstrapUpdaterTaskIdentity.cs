/*
 * Holds the fixed identity of the updater scheduled task: root folder, task name, SYSTEM account
 * and argument template. Helpers locate the updater executable and detect reparse points along a
 * path.
 */
using System;
using System.IO;

namespace Prirelix.Edge.Service.Hosting;

internal static class BootstrapUpdaterTaskIdentity
{
    internal const string TaskFolderPath = "\\";
    internal const string TaskName = "Prirelix.Edge.Updater";
    internal const string SystemAccount = "SYSTEM";
    internal const string ArgumentsTemplate = "--operation-id \"$(Arg0)\"";

    internal static string ResolveExpectedExecutablePath()
    {
        string baseDirectory = AppContext.BaseDirectory;
        // The updater sits beside the service directory, so a base of C:\App\Service\ resolves to
        // C:\App\Prirelix.Edge.Updater\Prirelix.Edge.Updater.exe.
        return Path.GetFullPath(Path.Combine(baseDirectory, "..", TaskName, "Prirelix.Edge.Updater.exe"));
    }

    internal static bool PathContainsReparsePoint(string path)
    {
        // Checks the path itself and then each parent up to the root, where GetDirectoryName
        // returns null and ends the loop. File.GetAttributes throws if a component does not exist.
        string? current = Path.GetFullPath(path);
        while (current is not null)
        {
            FileAttributes attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }

            current = Path.GetDirectoryName(current);
        }

        return false;
    }
}
