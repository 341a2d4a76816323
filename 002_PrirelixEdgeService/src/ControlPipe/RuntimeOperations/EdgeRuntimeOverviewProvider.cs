/*
 * Builds the version-1 runtime overview payload by combining a live status snapshot with release
 * data read from disk. GetOverview takes a snapshot from the status provider and then tries to
 * load installed component versions from component-versions.json in the install directory. It then
 * tries to load the active release's manifest and module set. If that release load fails, every
 * module is reported under its own id with only its installed version. When the load succeeds,
 * each module is mapped through its module-set definition to a manifest artifact, which gives its
 * component name and a resolved version. Load failures are caught and turned into these fallbacks
 * rather than passed on as exceptions.
 */
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.ControlPipe.StatusEvents;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.ControlPipe.RuntimeOperations;

internal sealed class EdgeRuntimeOverviewProvider
{
    /// <summary>
    /// Placeholder for any version that cannot be found. It is also passed to
    /// InitialReleaseComponentVersions.Load, and ResolveVersion treats it as "no version".
    /// </summary>
    private const string UnknownValue = "unknown";

    private readonly IEdgeRuntimeStatusProvider statusProvider;
    private readonly MachineDataPaths paths;
    /// <summary>
    /// Root used to find component-versions.json; when none is passed it is the parent of the
    /// executable's folder.
    /// </summary>
    private readonly string installDirectory;

    internal EdgeRuntimeOverviewProvider(
        IEdgeRuntimeStatusProvider statusProvider,
        MachineDataPaths paths,
        string? installDirectory = null
    )
    {
        this.statusProvider =
            statusProvider
            ?? throw new ArgumentNullException(nameof(statusProvider));
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.installDirectory =
            installDirectory ?? ResolveInstallDirectory();
    }

    internal RuntimeOverviewPayloadV1 GetOverview()
    {
        EdgeRuntimeStatusSnapshot status = statusProvider.GetSnapshot();
        // Null when the versions file is absent or unreadable, in which case every version lookup
        // below yields "unknown".
        InitialReleaseComponentVersions? installedVersions =
            TryLoadInstalledVersions();
        // Timestamps use the round-trip "O" format with the invariant culture, taken from the UTC
        // value, so the text always ends in a Z offset.
        RuntimeBuildInfoV1 build = new(
            status.Build.Product,
            status.Build.Component,
            status.Build.ComponentVersion,
            status.Build.SourceCommit,
            status.Build.BuildTimestamp.UtcDateTime.ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture
            ),
            status.Build.Runtime
        );

        // Fallback path: with no release, the component name is just the module id.
        if (!TryLoadRelease(out ReleaseManifestV1? manifest, out WindowsModuleSetV1? moduleSet))
        {
            return new(
                1,
                status.GeneratedAt.UtcDateTime.ToString(
                    "O",
                    System.Globalization.CultureInfo.InvariantCulture
                ),
                build,
                ReleaseLoaded: false,
                ReleaseId: null,
                ReleaseVersion: null,
                ReleaseSourceCommit: null,
                status.Modules.Select(module => new RuntimeComponentStatusV1(
                    module.ModuleId,
                    module.ModuleId,
                    GetInstalledVersion(installedVersions, module.ModuleId),
                    module.Required,
                    module.State.ToString()
                )).ToArray()
            );
        }

        // Lookups are ordinal and so case-sensitive; a duplicate id or artifact id makes
        // ToDictionary throw.
        Dictionary<string, WindowsModuleV1> definitions = moduleSet!.Modules
            .ToDictionary(module => module.Id, StringComparer.Ordinal);
        Dictionary<string, ReleaseArtifactV1> artifacts = manifest!.Artifacts
            .ToDictionary(
                artifact => artifact.ArtifactId,
                StringComparer.Ordinal
            );
        // A module falls back to its id and installed version if either its definition or the
        // definition's artifact is missing.
        RuntimeComponentStatusV1[] modules = status.Modules.Select(module =>
        {
            if (
                definitions.TryGetValue(module.ModuleId, out WindowsModuleV1? definition)
                && artifacts.TryGetValue(
                    definition.ArtifactId,
                    out ReleaseArtifactV1? artifact
                )
            )
            {
                return new RuntimeComponentStatusV1(
                    module.ModuleId,
                    artifact.Component,
                    ResolveVersion(
                        artifact.Component,
                        artifact.ComponentVersion,
                        manifest.ReleaseVersion,
                        installedVersions
                    ),
                    module.Required,
                    module.State.ToString()
                );
            }

            return new RuntimeComponentStatusV1(
                module.ModuleId,
                module.ModuleId,
                GetInstalledVersion(installedVersions, module.ModuleId),
                module.Required,
                module.State.ToString()
            );
        }).ToArray();
        return new(
            1,
            status.GeneratedAt.UtcDateTime.ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture
            ),
            build,
            ReleaseLoaded: true,
            manifest.ReleaseId,
            manifest.ReleaseVersion,
            manifest.SourceCommit,
            modules
        );
    }

    /// <summary>
    /// Prefers the installed version when the versions file belongs to the same release version and
    /// lists the component. Otherwise it uses the manifest version unless that is blank or
    /// "unknown", and failing that the installed value. Example: versions file for release 2.0
    /// lists X as 2.0.5 and the manifest (release 2.1) gives 2.1.4, so the result is 2.1.4. If the
    /// manifest value were blank, the result would be 2.0.5.
    /// </summary>
    private static string ResolveVersion(
        string component,
        string manifestVersion,
        string releaseVersion,
        InitialReleaseComponentVersions? installedVersions
    )
    {
        string installedVersion = GetInstalledVersion(
            installedVersions,
            component
        );
        // With no versions file the null-conditional yields null, so this branch is skipped.
        if (
            installedVersions?.ReleaseVersion == releaseVersion
            && installedVersion != UnknownValue
        )
        {
            return installedVersion;
        }

        return !string.IsNullOrWhiteSpace(manifestVersion)
            && manifestVersion != UnknownValue
            ? manifestVersion
            : installedVersion;
    }

    /// <summary>
    /// Returns "unknown" both when there is no versions object and when the component is not
    /// listed.
    /// </summary>
    private static string GetInstalledVersion(
        InitialReleaseComponentVersions? versions,
        string component
    ) =>
        versions is not null && versions.TryGet(component, out string version)
            ? version
            : UnknownValue;

    private InitialReleaseComponentVersions? TryLoadInstalledVersions()
    {
        try
        {
            // The existence check makes a missing file a plain null without an exception; any
            // other load error is caught below.
            return File.Exists(
                Path.Combine(installDirectory, "component-versions.json")
            )
                ? InitialReleaseComponentVersions.Load(installDirectory, UnknownValue)
                : null;
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException
        )
        {
            return null;
        }
    }

    /// <summary>
    /// Example: a process path of /opt/app/bin/svc gives /opt/app. A null ProcessPath, or a folder
    /// with no parent, falls back to AppContext.BaseDirectory.
    /// </summary>
    private static string ResolveInstallDirectory() =>
        (Path.GetDirectoryName(Environment.ProcessPath) is { } processDirectory
            ? Directory.GetParent(processDirectory)?.FullName
            : null) ?? AppContext.BaseDirectory;

    /// <summary>
    /// Walks a chain in order: active release state, release directory, verified manifest, module
    /// set, cross-validation. Returns false at the first gap, and both outputs are null whenever it
    /// returns false.
    /// </summary>
    private bool TryLoadRelease(
        out ReleaseManifestV1? manifest,
        out WindowsModuleSetV1? moduleSet
    )
    {
        manifest = null;
        moduleSet = null;

        try
        {
            ReleaseStateStore stateStore = new(
                paths.ActiveReleaseStatePath,
                paths.PreviousReleaseStatePath
            );
            ReleaseActivationStateLoadResult stateResult =
                stateStore.LoadActive();
            // Only a Loaded outcome that carries a state counts; any other outcome means no active
            // release.
            if (
                stateResult.Outcome
                    != ReleaseActivationStateLoadOutcome.Loaded
                || stateResult.State is null
            )
            {
                return false;
            }

            ReleaseStore store = new(paths.ReleasesDirectory);
            // The recorded release id must resolve to an existing release directory in the store.
            if (
                !store.TryGetReleaseDirectory(
                    stateResult.State.ReleaseId,
                    out string? releaseDirectory
                )
            )
            {
                return false;
            }

            byte[] manifestBytes = File.ReadAllBytes(
                Path.Combine(releaseDirectory, "release-manifest.json")
            );
            // Trim strips surrounding whitespace and newlines from the sidecar text before it is
            // handed to the verifier.
            string checksumSidecar = File.ReadAllText(
                Path.Combine(
                    releaseDirectory,
                    "release-manifest.json.sha256"
                )
            ).Trim();
            ReleaseManifestVerifier verifier = new(
                new TrustedLocalBundleSignaturePolicy()
            );
            manifest = verifier.Verify(
                manifestBytes,
                checksumSidecar
            ).Manifest;
            moduleSet = ReleaseContractJson.DeserializeModuleSet(
                File.ReadAllBytes(
                    Path.Combine(releaseDirectory, "windows-module-set.json")
                )
            );
            // Checks the module set against the manifest; a throw here lands in the catch, which
            // discards both objects.
            ReleaseContractValidator.Validate(moduleSet, manifest);
            return true;
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException
        )
        {
            // Reset because manifest may already be assigned when a later step throws.
            manifest = null;
            moduleSet = null;
            return false;
        }
    }
}
