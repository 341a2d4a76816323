namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// The machine data tree of the EDGE Service. By default it lives in the service account's
/// roaming <c>Prirelix\Edge</c> directory, which is also the data root the bootstrap updater
/// accepts; <c>--data-root</c> replaces it with another fully qualified directory.
/// </summary>
internal sealed class MachineDataPaths
{
    private const string ConfigurationVariable = "PRIRELIX_CONFIG_PATH";
    private const string DatabaseVariable = "PRIRELIX_DATABASE_PATH";

    private MachineDataPaths(string rootDirectory, bool isDefaultRoot)
    {
        RootDirectory = rootDirectory;
        IsDefaultRoot = isDefaultRoot;
        StateDirectory = Path.Combine(rootDirectory, "state");
        LogsDirectory = Path.Combine(rootDirectory, "logs");
        DiagnosticsDirectory = Path.Combine(rootDirectory, "diagnostics");
        DownloadsDirectory = Path.Combine(rootDirectory, "downloads");
        ReleasesDirectory = Path.Combine(rootDirectory, "releases");
        BackupsDirectory = Path.Combine(rootDirectory, "backups");
        ActiveReleaseStatePath = Path.Combine(StateDirectory, "active-release.json");
        PreviousReleaseStatePath = Path.Combine(StateDirectory, "previous-release.json");
        UpdateJournalPath = Path.Combine(StateDirectory, "update-journal.json");
        UpdateOperationEvidencePath = Path.Combine(StateDirectory, "update-operation.json");
        PosEdgeDataDirectory = Path.Combine(rootDirectory, "pos-edge");
        PosEdgeConfigurationPath = Path.Combine(PosEdgeDataDirectory, "config.json");
        PosEdgeDatabasePath = Path.Combine(PosEdgeDataDirectory, "pos.db");
        PosEdgeBackupDirectory = Path.Combine(BackupsDirectory, "pos-edge");
        WindowsPrintersDataDirectory = Path.Combine(rootDirectory, "windows-printers");
        WindowsPrintersConfigurationPath = Path.Combine(WindowsPrintersDataDirectory, "config.json");
        WindowsPrintersDatabasePath = Path.Combine(WindowsPrintersDataDirectory, "windows-printers.db");
    }

    internal string RootDirectory { get; }

    /// <summary>
    /// False when the root came from <c>--data-root</c>; the service registration then carries
    /// the same option.
    /// </summary>
    internal bool IsDefaultRoot { get; }

    internal string StateDirectory { get; }

    internal string LogsDirectory { get; }

    internal string DiagnosticsDirectory { get; }

    internal string DownloadsDirectory { get; }

    internal string ReleasesDirectory { get; }

    internal string BackupsDirectory { get; }

    internal string ActiveReleaseStatePath { get; }

    internal string PreviousReleaseStatePath { get; }

    internal string UpdateJournalPath { get; }

    internal string UpdateOperationEvidencePath { get; }

    internal string PosEdgeDataDirectory { get; }

    internal string PosEdgeConfigurationPath { get; }

    internal string PosEdgeDatabasePath { get; }

    internal string PosEdgeBackupDirectory { get; }

    internal string WindowsPrintersDataDirectory { get; }

    internal string WindowsPrintersConfigurationPath { get; }

    internal string WindowsPrintersDatabasePath { get; }

    /// <summary>
    /// Every directory of the tree, parents before children, in the order provisioning creates
    /// them.
    /// </summary>
    internal IReadOnlyList<string> Directories =>
    [
        RootDirectory,
        StateDirectory,
        LogsDirectory,
        DiagnosticsDirectory,
        DownloadsDirectory,
        ReleasesDirectory,
        BackupsDirectory,
        PosEdgeBackupDirectory,
        PosEdgeDataDirectory,
        WindowsPrintersDataDirectory,
    ];

    /// <summary>
    /// The roaming application data of the account the process runs as, under Prirelix\Edge.
    /// </summary>
    internal static MachineDataPaths CreateDefault()
    {
        return Create(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Prirelix",
                "Edge"),
            isDefaultRoot: true);
    }

    /// <summary>
    /// Accepts only a fully qualified directory. A trailing separator is dropped.
    /// </summary>
    internal static MachineDataPaths Create(string rootDirectory) => Create(rootDirectory, isDefaultRoot: false);

    private static MachineDataPaths Create(string rootDirectory, bool isDefaultRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        if (!Path.IsPathFullyQualified(rootDirectory))
        {
            throw new ArgumentException("edge.dataRoot.invalidPath", nameof(rootDirectory));
        }

        return new MachineDataPaths(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory)),
            isDefaultRoot);
    }

    /// <summary>
    /// The backend reads its configuration and database from the data tree and serves the
    /// printer adapter on the session's pipe with the session's token.
    /// </summary>
    internal IReadOnlyDictionary<string, string> CreatePosEdgeEnvironment(AdapterPipeSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ConfigurationVariable] = PosEdgeConfigurationPath,
            [DatabaseVariable] = PosEdgeDatabasePath,
            ["POS_ADAPTER_PIPE_NAME"] = session.PipeName,
            ["POS_ADAPTER_PIPE_TOKEN"] = session.Token,
        };
    }

    /// <summary>
    /// The printer adapter connects to the same pipe with the same token as the backend.
    /// </summary>
    internal IReadOnlyDictionary<string, string> CreateWindowsPrintersEnvironment(AdapterPipeSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ConfigurationVariable] = WindowsPrintersConfigurationPath,
            [DatabaseVariable] = WindowsPrintersDatabasePath,
            ["WINDOWS_PRINTERS_PIPE_NAME"] = session.PipeName,
            ["WINDOWS_PRINTERS_PIPE_TOKEN"] = session.Token,
        };
    }
}
