/*
 * Turns a remote update command saved by the local installer handoff into an unpacked, checked
 * release. OpenAsync verifies the stored frame again and checks payload.zip's size and SHA-256
 * against the command. It then extracts the zip into a fresh protected content folder and checks
 * the manifest and module set against the command and the expected layout. Any mismatch throws
 * InvalidDataException, so a returned instance has passed every check. BootstrapRequest then lists
 * the staged service and host files.
 */
namespace Prirelix.Edge.Service.Updates;

using System.IO;
using System.Security.AccessControl;
using System.Threading;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;

internal sealed class VerifiedRemotePayload
{
    private VerifiedRemotePayload(RemoteCommandState state, string directory, ReleaseManifestV1 manifest, byte[] modules)
    { State = state; Directory = directory; Manifest = manifest; ModuleSet = modules; }
    internal RemoteCommandState State { get; }
    internal string Directory { get; }
    internal string ReleaseDirectory => Path.Combine(Directory, "release");
    internal ReleaseManifestV1 Manifest { get; }
    internal byte[] ModuleSet { get; }
    internal string StageDirectory => Path.Combine(Directory, "stage");
    internal static string WorkDirectory(MachineDataPaths paths, string commandId) => Path.Combine(paths.DownloadsDirectory, "remote-" + commandId);
    internal static async Task<VerifiedRemotePayload> OpenAsync(MachineDataPaths paths, CancellationToken token)
    {
        var handoff = new LocalInstallerHandoff(paths);
        var state = handoff.LoadRemoteState() ?? throw new InvalidDataException();
        var scope = handoff.LoadRemoteScope() ?? throw new InvalidDataException();
        // Verification is told whether the saved status is bootstrap_started. The command verified
        // from the frame must equal the saved command, so a state file whose command differs from
        // its frame is rejected.
        var verified = await new RemoteUpdateClient(paths, scope).VerifyAsync(state.Frame, token, state.Status == "bootstrap_started").ConfigureAwait(false);
        if (verified != state.Command)
        {
            throw new InvalidDataException("edge.update.remoteStateInvalid");
        }

        var command = state.Command;
        var work = WorkDirectory(paths, command.CommandId);
        var artifact = Path.Combine(work, "payload.zip");
        // Because || short-circuits, a file of the wrong length fails before it is hashed.
        if (new FileInfo(artifact).Length != command.ArtifactSizeBytes || InstalledStorageTargets.Hash(artifact) != command.ArtifactSHA256)
        {
            throw new InvalidDataException("edge.update.artifactMismatch");
        }

        LocalInstallerHandoff.VerifyProtectedPayloadTree(work);
        var content = Path.Combine(work, "content");
        if (System.IO.Directory.Exists(content))
        {
            System.IO.Directory.Delete(content, true);
        }

        LocalInstallerHandoff.CreateProtectedPayloadDirectory(content);
        // The descriptor is built from the command's own id, version, digest and size, because the
        // manifest only becomes readable after extraction.
        var descriptor = new ReleaseArtifactV1(command.ArtifactId, "edge-host-update", command.ReleaseVersion, "windows", "amd64",
            "application/zip", "local-artifact:payload.zip", command.ArtifactSHA256, command.ArtifactSizeBytes, "root-bound", "root-bound");
        await new ArtifactArchiveExtractor(null).ExtractAsync(descriptor, artifact, content, token).ConfigureAwait(false);
        ProtectBootstrapPayload(content);
        var manifestBytes = File.ReadAllBytes(Path.Combine(content, "release", "release-manifest.json"));
        var manifest = ReleaseContractJson.ParseVerifiedManifest(manifestBytes).Manifest;
        // A manifest is rejected if its release id, commit or version differs from the command, or
        // if it lacks exactly one artifact per InitialReleaseLayout candidate component. A count
        // check alone would let one component appear twice while another is missing.
        if (manifest.ReleaseId != command.TargetReleaseId || manifest.SourceCommit != command.SourceCommit || manifest.ReleaseVersion != command.ReleaseVersion ||
            manifest.Artifacts.Count != InitialReleaseLayout.Candidates.Count ||
            InitialReleaseLayout.Candidates.Any(c => manifest.Artifacts.Count(a => a.Component == c.Component) != 1))
        {
            throw new InvalidDataException("edge.update.releaseIdentityMismatch");
        }

        var moduleBytes = File.ReadAllBytes(Path.Combine(content, "release", "windows-module-set.json"));
        ReleaseContractValidator.Validate(ReleaseContractJson.DeserializeModuleSet(moduleBytes), manifest);
        return new VerifiedRemotePayload(state, content, manifest, moduleBytes);
    }

    internal static void ProtectBootstrapPayload(string directory)
    {
        LocalInstallerHandoff.VerifyProtectedPayloadTree(directory);
        var stage = new DirectoryInfo(Path.Combine(directory, "stage"));
        var rules = stage.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        // Breaking inheritance while copying the inherited rules keeps the current permissions on
        // stage, but later changes on the parent stop flowing down.
        rules.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);
        stage.SetAccessControl(rules);
        LocalInstallerHandoff.VerifyProtectedPayloadTree(stage.FullName);
    }
    internal VerifiedBootstrapUpdateRequest BootstrapRequest(string currentVersion)
    {
        var stageRoot = StageDirectory;
        // Paths become relative to the stage root with forward slashes, so
        // stage/Prirelix.Edge.Host/bin/a.dll becomes Prirelix.Edge.Host/bin/a.dll. A missing
        // component folder makes EnumerateFiles throw.
        var payloads = new[] { "Prirelix.Edge.Service", "Prirelix.Edge.Host" }.SelectMany(component =>
            System.IO.Directory.EnumerateFiles(Path.Combine(stageRoot, component), "*", SearchOption.AllDirectories))
            .Select(path => Path.GetRelativePath(stageRoot, path).Replace('\\', '/')).ToArray();
        return new VerifiedBootstrapUpdateRequest("op_" + RemoteUpdateHostedService.OperationId(State), stageRoot, State.Command.ReleaseVersion, currentVersion,
            TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), payloads);
    }
}
