using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// The shipped execution-context resolver that AdapterSessionExecutionContextResolver decorates.
/// A module runs its entrypoint from the release directory, in the machine data root (the only
/// v1 working directory, "data-root"), with PRIRELIX_DATA_ROOT set so its logs go to the data
/// root's logs directory.
/// </summary>
internal sealed class ReleaseModuleExecutionContextResolver : ITrustedModuleExecutionContextResolver
{
    private const string DataRootVariable = "PRIRELIX_DATA_ROOT";
    private const string SystemRootVariable = "SystemRoot";
    private readonly string releaseDirectory;
    private readonly MachineDataPaths paths;

    internal ReleaseModuleExecutionContextResolver(string releaseDirectory, MachineDataPaths paths)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseDirectory);
        this.releaseDirectory = releaseDirectory;
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    public bool TryResolve(WindowsModuleV1 module, out TrustedModuleExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(module);
        // The contract keeps the entrypoint a relative path of plain segments inside the
        // release, written with forward slashes.
        string executablePath = Path.GetFullPath(Path.Combine(
            releaseDirectory,
            module.Entrypoint.Replace('/', Path.DirectorySeparatorChar)));
        Dictionary<string, string> environment = new(StringComparer.Ordinal)
        {
            [DataRootVariable] = paths.RootDirectory,
        };
        // The child's environment is cleared before launch, and Windows sockets do not start
        // without SystemRoot, so it is the one machine variable passed on.
        string? systemRoot = Environment.GetEnvironmentVariable(SystemRootVariable);
        if (!string.IsNullOrEmpty(systemRoot))
        {
            environment[SystemRootVariable] = systemRoot;
        }

        context = new TrustedModuleExecutionContext(
            module.Id,
            executablePath,
            paths.RootDirectory,
            environment);
        return true;
    }
}
