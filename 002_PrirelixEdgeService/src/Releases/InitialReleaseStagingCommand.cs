using System.Reflection;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.Hosting;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// The installer's verb "stage-initial-release &lt;installDirectory&gt;": stages the installed
/// bundle into the release store under the machine data root, as the first release or as an
/// installed update of the active one.
/// </summary>
internal static class InitialReleaseStagingCommand
{
    internal const string Name = "stage-initial-release";

    internal static bool TryParseCommand(string[] args, out string installDirectory)
    {
        installDirectory = string.Empty;
        if (args.Length == 2 && string.Equals(args[0], Name, StringComparison.OrdinalIgnoreCase))
        {
            installDirectory = args[1];
            return true;
        }

        return false;
    }

    /// <summary>
    /// State files that still name legacy release ids are set aside first, so the bundle is
    /// staged as a first release; they are put back if staging fails.
    /// </summary>
    internal static async Task ExecuteAsync(MachineDataPaths paths, string installDirectory)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        var upgrade = LegacyReleaseIdentityUpgrade.Prepare(paths);
        try
        {
            await InitialReleaseStager.StageAsync(
                Path.GetFullPath(installDirectory),
                BuildMetadataReader.Read(Assembly.GetExecutingAssembly()),
                new ReleaseStore(paths.ReleasesDirectory),
                new ReleaseStateStore(paths.ActiveReleaseStatePath, paths.PreviousReleaseStatePath),
                paths.DownloadsDirectory,
                CancellationToken.None,
                paths: paths).ConfigureAwait(false);
        }
        catch
        {
            upgrade?.RestoreAfterFailure();
            throw;
        }

        upgrade?.Commit();
    }
}
