/*
 * Lists the release components the generator may package, each with its source kind, source path
 * under the install directory, artifact zip name and extract path, together with constant strings
 * for platform, architecture, media type and local-build references. TryCreateModule maps a
 * component name to its Windows module entry; "pos-ui" has no entry, so it is packaged as an
 * artifact without a module.
 */
using Prirelix.Edge.Contracts.Runtime;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Relative paths use forward slashes; the generator swaps them for the platform separator before
/// touching disk.
/// </summary>
internal sealed record InitialReleaseComponent(string Component, InitialReleaseSourceKind SourceKind, string SourceRelativePath, string ZipFileName, string ExtractRelativePath);

internal static class InitialReleaseLayout
{
    internal const string PlatformWindows = "windows";
    internal const string ArchitectureAmd64 = "amd64";
    internal const string ZipMediaType = "application/zip";
    /// <summary>
    /// The generator puts this same reference into every artifact it writes.
    /// </summary>
    internal const string UnsignedLocalBuildReference = "local-build:unsigned";
    /// <summary>
    /// The component name is appended, giving for example "local-build:sbom:pos-ui".
    /// </summary>
    internal const string LocalSbomReferencePrefix = "local-build:sbom:";

    /// <summary>The structured Windows module entry for one release component.
    /// The backend is HTTP-probed; the printer adapter uses a process health profile
    /// and depends on the backend when it is co-located. `null` for a
    /// component the platform profile does not know.</summary>
    internal static Prirelix.Edge.Contracts.Releases.WindowsModuleV1? TryCreateModule(InitialReleaseComponent component, string artifactId, bool hasCoLocatedBackend = false) => component.Component switch
    {
        "pos-edge" => new("Prirelix.Edge.Backend", artifactId, true, "modules/Prirelix.Edge.Backend/Prirelix.Edge.Backend.exe", "data-root",
            new Prirelix.Edge.Contracts.Releases.WindowsModuleHttpHealthV1("http://127.0.0.1:6354/health", 60, 10, 5, 2, 3),
            new Prirelix.Edge.Contracts.Releases.WindowsModuleShutdownV1("process-signal", 15),
            new Prirelix.Edge.Contracts.Releases.WindowsModuleRestartV1("on-failure", 1, 30, 5, 300),
            Array.Empty<string>(), Array.Empty<string>()),
        "windows-printers" => new("Prirelix.Edge.Adapter.Windows", artifactId, true, "modules/Prirelix.Edge.Adapter.Windows/Prirelix.Edge.Adapter.Windows.exe", "data-root",
            new Prirelix.Edge.Contracts.Releases.WindowsModuleProcessHealthV1(15, 5),
            new Prirelix.Edge.Contracts.Releases.WindowsModuleShutdownV1("process-signal", 15),
            new Prirelix.Edge.Contracts.Releases.WindowsModuleRestartV1("on-failure", 1, 30, 5, 300),
            hasCoLocatedBackend ? new[] { "Prirelix.Edge.Backend" } : Array.Empty<string>(), Array.Empty<string>()),
        _ => null,
    };

    /// <summary>
    /// The generator walks this list in order, so artifact and module order in its output follows
    /// it. Only the File entries are checked for migration info and get a maintenance tool added.
    /// </summary>
    internal static IReadOnlyList<InitialReleaseComponent> Candidates { get; } =
    [
        new("pos-edge", InitialReleaseSourceKind.File, "Prirelix.Edge.Backend.exe", "Prirelix.Edge.Backend.zip", "modules/Prirelix.Edge.Backend"),
        new("pos-ui", InitialReleaseSourceKind.Directory, "ui/Prirelix.Edge.UI", "Prirelix.Edge.UI.zip", "ui/Prirelix.Edge.UI"),
        new("windows-printers", InitialReleaseSourceKind.File, "Prirelix.Edge.Adapter.Windows.exe", "prirelix-edge-adapter-windows.zip", "modules/Prirelix.Edge.Adapter.Windows"),
    ];
}
