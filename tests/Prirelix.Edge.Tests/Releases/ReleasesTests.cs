/*
 * Tests for the release pipeline, each run against a temporary install tree that ReleaseFixture
 * builds and deletes on dispose. ReleaseJobTests run the payload build command and the
 * first-install staging command end to end, then read back what they wrote through the manifest
 * verifier, the contract validator, the release store and the state store. ReleaseRuleTests call
 * those stores directly, along with the legacy identity upgrade, artifact id derivation and
 * garbage collection. Each test makes its own fixture. Store and State build a new store object on
 * every access, all over the same directories.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Tests.Releases;

/// <summary>
/// A fake install tree: the module executables are shell scripts that print their migration
/// catalogue for --migration-info, as BinaryMigrationInfoReader asks them to.
/// </summary>
internal sealed class ReleaseFixture : IDisposable
{
    /// <summary>
    /// The id under which every test builds, stages or records its main release. The ids in
    /// ReleaseRuleTests differ from it so store and state results can be told apart.
    /// </summary>
    internal const string ReleaseId = "01933b6e-8f00-7a3c-9d2e-4f6a8b0c1d2e";

    internal ReleaseFixture()
    {
        // CreateTempSubdirectory gives each fixture its own uniquely named directory, so tests
        // running in parallel do not share a tree.
        Root = Directory.CreateTempSubdirectory("svcreleases-").FullName;
        Install = Path.Combine(Root, "install");
        // The backend reports two storages and the adapter one. The build test later expects the
        // backend's two back in this order from the packaged migration-info.json.
        Module("Prirelix.Edge.Backend.exe", "pos-backend", "edge-guests");
        Module("Prirelix.Edge.Adapter.Windows.exe", "windows-printers");
        Write("ui/Prirelix.Edge.UI/index.html", "<html></html>");
        // Every other file the tree needs gets its own relative path as its text, so each file has
        // distinct content.
        foreach (var file in new[] { "Prirelix.Edge.Service/Prirelix.Edge.Service.exe", "Prirelix.Edge.Host/Prirelix.Edge.Host.exe", "Prirelix.Edge.Updater/Prirelix.Edge.Updater.exe", "Prirelix.Edge.Service/Prirelix.Edge.Backend.SqliteMaintenance.exe", "Prirelix.Edge.Service/Prirelix.Edge.Adapter.Windows.SqliteMaintenance.exe" })
            Write(file, "stand-in " + file);
        Write("component-versions.json", "{\"schema_version\":1,\"release_version\":\"1.0.0\",\"components\":{}}");
        // Machine data sits under the same root as the install, so the single recursive delete in
        // Dispose removes both.
        Paths = MachineDataPaths.Create(Path.Combine(Root, "data"));
    }

    internal string Root { get; }

    internal string Install { get; }

    internal MachineDataPaths Paths { get; }

    /// <summary>
    /// This builds a new ReleaseStore on every access, so tests that want one instance across
    /// several calls copy it into a local first.
    /// </summary>
    internal ReleaseStore Store => new(Paths.ReleasesDirectory);

    internal ReleaseStateStore State => new(Paths.ActiveReleaseStatePath, Paths.PreviousReleaseStatePath);

    internal void Write(string relative, string text)
    {
        // Paths are relative to Install, and missing parent directories are created first.
        var path = Path.Combine(Install, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private void Module(string name, params string[] storages)
    {
        // One storage entry per id. Each entry has MaxVersion 1 and a single forward-only
        // migration whose checksum is 64 'a' characters.
        var json = "{\"Storages\":[" + string.Join(",", storages.Select(id =>
            $"{{\"StorageId\":\"{id}\",\"MigrationEngine\":\"goose-provider-v1\",\"MarkerFormat\":\"mh-pos-db-migrations-v1\",\"MaxVersion\":1,\"Migrations\":[{{\"Version\":1,\"Checksum\":\"{new string('a', 64)}\",\"Policy\":\"forward-only\"}}]}}")) + "]}";
        // The script exits with status 2 unless its first argument is --migration-info. Otherwise
        // it prints the JSON through a quoted here-document, so the shell expands nothing inside
        // it.
        Write(name, "#!/bin/sh\n[ \"$1\" = --migration-info ] || exit 2\ncat <<'EOF'\n" + json + "\nEOF\n");
        // 0b111_101_101 gives the owner read, write and execute and everyone else read and
        // execute, so the script can be run directly.
        File.SetUnixFileMode(Path.Combine(Install, name), (UnixFileMode)0b111_101_101);
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

public sealed class ReleaseJobTests
{
    [Fact]
    public void BuildReleasePayloadWritesTheReleaseAndTheSameBytesOnRebuild()
    {
        using var fixture = new ReleaseFixture();
        // The two builds differ only in their output folder. Release id, install tree and creation
        // time are the same for both.
        string[] Args(string output) => ["build-release-payload", fixture.Install, Path.Combine(fixture.Root, output), ReleaseFixture.ReleaseId, "2026-12-13T21:00:00Z"];

        Assert.Equal(0, ReleasePayloadBuildCommand.Execute(Args("a")));
        Assert.Equal(0, ReleasePayloadBuildCommand.Execute(Args("b")));

        var release = Path.Combine(fixture.Root, "a", "content", "release");
        // The manifest is checked against its .sha256 sidecar under the trusted local policy
        // before its fields are read.
        var manifest = new ReleaseManifestVerifier(new TrustedLocalBundleSignaturePolicy())
            .Verify(File.ReadAllBytes(Path.Combine(release, "release-manifest.json")), File.ReadAllText(Path.Combine(release, "release-manifest.json.sha256"))).Manifest;
        Assert.Equal(ReleaseFixture.ReleaseId, manifest.ReleaseId);
        Assert.Equal(["pos-edge", "pos-ui", "windows-printers"], manifest.Artifacts.Select(artifact => artifact.Component));
        // The module set written beside the manifest must pass contract validation against that
        // same manifest.
        ReleaseContractValidator.Validate(ReleaseContractJson.DeserializeModuleSet(File.ReadAllBytes(Path.Combine(release, "windows-module-set.json"))), manifest);
        using (var backend = ZipFile.OpenRead(Path.Combine(release, "artifacts", "Prirelix.Edge.Backend.zip")))
        {
            // The migration catalogue the script printed is stored in the backend zip as
            // migration-info.json.
            var storages = BinaryMigrationInfoReader.Parse(new StreamReader(backend.GetEntry("migration-info.json")!.Open()).ReadToEnd());
            Assert.Equal(["pos-backend", "edge-guests"], storages.Select(storage => storage.StorageId));
        }

        // Byte-identical update zips from the two runs show the output depends on the inputs and
        // not on the run or the output path.
        Assert.Equal(
            File.ReadAllBytes(Path.Combine(fixture.Root, "a", "edge-host-update.zip")),
            File.ReadAllBytes(Path.Combine(fixture.Root, "b", "edge-host-update.zip")));
    }

    [Fact]
    public void BuildReleasePayloadWithAMissingCandidateExitsOneAndWritesNothing()
    {
        using var fixture = new ReleaseFixture();
        // Removing the adapter executable takes away one module candidate. The command must then
        // return 1 without creating the output folder.
        File.Delete(Path.Combine(fixture.Install, "Prirelix.Edge.Adapter.Windows.exe"));
        var output = Path.Combine(fixture.Root, "out");

        Assert.Equal(1, ReleasePayloadBuildCommand.Execute(["build-release-payload", fixture.Install, output, ReleaseFixture.ReleaseId, "2026-12-13T21:00:00Z"]));
        Assert.False(Directory.Exists(output));
    }

    /// <summary>
    /// The first-install handoff that follows needs DPAPI, so off Windows the command fails after
    /// the release is committed and recorded active.
    /// </summary>
    [Fact]
    public async Task StageInitialReleaseCommitsTheInstalledBundleAndRecordsItActive()
    {
        using var fixture = new ReleaseFixture();
        // TryParseCommand pulls the install path out of the argument list. Execution then uses the
        // fixture's machine data paths.
        Assert.True(InitialReleaseStagingCommand.TryParseCommand(["stage-initial-release", fixture.Install], out var install));

        try
        {
            // The exception filter lets failures propagate on Windows, so they still fail the test
            // there. Elsewhere the exception is swallowed and the assertions below check what was
            // done before it.
            await InitialReleaseStagingCommand.ExecuteAsync(fixture.Paths, install);
        }
        catch (Exception) when (!OperatingSystem.IsWindows())
        {
        }

        var active = fixture.State.LoadActive();
        Assert.Equal(ReleaseActivationStateLoadOutcome.Loaded, active.Outcome);
        Assert.True(fixture.Store.TryGetReleaseDirectory(active.State!.ReleaseId, out var directory));
        // A committed release lays modules out as modules/<module name>/<executable> and copies
        // the UI tree under ui/.
        Assert.True(File.Exists(Path.Combine(directory, "modules", "Prirelix.Edge.Backend", "Prirelix.Edge.Backend.exe")));
        Assert.True(File.Exists(Path.Combine(directory, "ui", "Prirelix.Edge.UI", "index.html")));
    }
}

public sealed class ReleaseRuleTests
{
    /// <summary>
    /// Valid ids distinct from ReleaseId, used wherever a second or third release is needed.
    /// </summary>
    private const string Other = "01933b6e-8f00-7b3c-8d2e-4f6a8b0c1d2f";
    private const string Third = "01933b6e-8f00-7c3c-ad2e-4f6a8b0c1d30";

    [Fact]
    public void StoreCommitsStagedReleasesAbortsStagingAndRefusesBadIds()
    {
        using var fixture = new ReleaseFixture();
        var store = fixture.Store;
        var staging = store.BeginStaging(ReleaseFixture.ReleaseId);
        File.WriteAllText(Path.Combine(staging, "release-manifest.json"), "{}");
        // A staged release stays invisible to lookups until CommitStaging.
        Assert.False(store.TryGetReleaseDirectory(ReleaseFixture.ReleaseId, out _));

        store.CommitStaging(ReleaseFixture.ReleaseId, staging);
        var aborted = store.BeginReconciliationStaging();
        // Reconciliation staging takes no id. Aborting it must delete its directory.
        store.AbortStaging(aborted);

        Assert.True(store.TryGetReleaseDirectory(ReleaseFixture.ReleaseId, out var directory));
        Assert.True(File.Exists(Path.Combine(directory, "release-manifest.json")));
        // Commit moves the staging directory away and abort deletes its directory, so neither path
        // remains.
        Assert.False(Directory.Exists(staging) || Directory.Exists(aborted));
        Assert.Equal([ReleaseFixture.ReleaseId], store.ListReleaseIds());
        Assert.Equal(ReleaseStoreFailureReason.ReleaseAlreadyExists, Assert.Throws<ReleaseStoreException>(() => store.BeginStaging(ReleaseFixture.ReleaseId)).Reason);
        // A path-like id makes the lookup return false rather than throw.
        Assert.False(store.TryGetReleaseDirectory("../" + ReleaseFixture.ReleaseId, out _));
        Assert.Equal(ReleaseStoreFailureReason.InvalidReleaseId, Assert.Throws<ReleaseStoreException>(() => store.BeginStaging("rel_1")).Reason);
        // Other is a valid id, but Install lies outside the store, so the commit is refused for
        // its path and not its id.
        Assert.Equal(ReleaseStoreFailureReason.PathEscapesStore, Assert.Throws<ReleaseStoreException>(() => store.CommitStaging(Other, fixture.Install)).Reason);
    }

    [Fact]
    public void StateIsSavedAndLoadedPerSelection()
    {
        using var fixture = new ReleaseFixture();
        var activatedAt = new DateTimeOffset(2026, 12, 13, 21, 0, 5, TimeSpan.Zero);
        // With no file saved yet, loading reports NotFound rather than Corrupt.
        Assert.Equal(ReleaseActivationStateLoadOutcome.NotFound, fixture.State.LoadActive().Outcome);

        fixture.State.SaveActive(new ReleaseActivationState(ReleaseFixture.ReleaseId, activatedAt));
        fixture.State.SavePrevious(new ReleaseActivationState(Other, activatedAt));

        Assert.Equal(new ReleaseActivationState(ReleaseFixture.ReleaseId, activatedAt), fixture.State.LoadActive().State);
        Assert.Equal(new ReleaseActivationState(Other, activatedAt), fixture.State.LoadPrevious().State);
        // Saves leave no .tmp files behind in the state directory.
        Assert.Empty(Directory.GetFiles(fixture.Paths.StateDirectory, "*.tmp"));
        Assert.Equal(ReleaseStateStoreFailureReason.InvalidState, Assert.Throws<ReleaseStateStoreException>(() => fixture.State.SaveActive(new ReleaseActivationState("rel_1", activatedAt))).Reason);
    }

    /// <summary>
    /// A file that does not parse, and a saved file whose release id was changed afterwards.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CorruptStateFilesLoadAsCorrupt(bool tampered)
    {
        using var fixture = new ReleaseFixture();
        fixture.State.SaveActive(new ReleaseActivationState(ReleaseFixture.ReleaseId, DateTimeOffset.UnixEpoch));
        var saved = File.ReadAllText(fixture.Paths.ActiveReleaseStatePath);

        // The tampered case keeps valid JSON but swaps the release id. The other case drops the
        // final character, so the file no longer parses. Both must load as Corrupt.
        File.WriteAllText(fixture.Paths.ActiveReleaseStatePath, tampered ? saved.Replace(ReleaseFixture.ReleaseId, Other, StringComparison.Ordinal) : saved[..^1]);

        Assert.Equal(ReleaseActivationStateLoadOutcome.Corrupt, fixture.State.LoadActive().Outcome);
    }

    /// <summary>
    /// Active state naming a current id beside previous state naming a legacy "rel_" id is set
    /// aside for the identity upgrade, and put back when staging fails.
    /// </summary>
    [Fact]
    public void IdentityUpgradeSetsAsideAMixOfCurrentAndLegacyIds()
    {
        using var fixture = new ReleaseFixture();
        const string legacy = "rel_01933b6e8f007a3c9d2e4f6a8b0c1d2e";
        foreach (var id in new[] { ReleaseFixture.ReleaseId, legacy })
            Directory.CreateDirectory(Path.Combine(fixture.Paths.ReleasesDirectory, id));
        fixture.State.SaveActive(new ReleaseActivationState(ReleaseFixture.ReleaseId, DateTimeOffset.UnixEpoch));
        // The legacy state is written by hand, not through SavePrevious, whose id check refuses a
        // rel_ id in the test above. Its checksum is SHA-256 in lowercase hex over the schema
        // version, id and activation time, each followed by a newline.
        var checksum = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"1\n{legacy}\n1970-01-01T00:00:00Z\n")));
        File.WriteAllText(fixture.Paths.PreviousReleaseStatePath,
            $"{{\"schema_version\":1,\"release_id\":\"{legacy}\",\"activated_at\":\"1970-01-01T00:00:00Z\",\"checksum_sha256\":\"{checksum}\"}}");

        // Prepare returns an upgrade object and moves both state files out of place.
        var upgrade = LegacyReleaseIdentityUpgrade.Prepare(fixture.Paths);

        Assert.NotNull(upgrade);
        Assert.False(File.Exists(fixture.Paths.ActiveReleaseStatePath) || File.Exists(fixture.Paths.PreviousReleaseStatePath));
        // RestoreAfterFailure puts the files back, so the active state loads with its original id.
        upgrade.RestoreAfterFailure();
        Assert.Equal(ReleaseFixture.ReleaseId, fixture.State.LoadActive().State!.ReleaseId);
    }

    [Fact]
    public void ArtifactIdsAreStableVersion7IdsPerReleaseAndComponent()
    {
        var createdAt = new DateTimeOffset(2026, 12, 13, 21, 0, 0, TimeSpan.Zero);
        var identity = new ReleasePublicationIdentity(ReleaseFixture.ReleaseId, createdAt);

        // ArtifactId depends only on the release id, the creation time and the component. Equal
        // inputs give equal ids, and changing either id or component changes the result.
        var backend = identity.ArtifactId("pos-edge");

        Assert.Equal(backend, new ReleasePublicationIdentity(ReleaseFixture.ReleaseId, createdAt).ArtifactId("pos-edge"));
        Assert.NotEqual(backend, identity.ArtifactId("pos-ui"));
        Assert.NotEqual(backend, new ReleasePublicationIdentity(Other, createdAt).ArtifactId("pos-edge"));
        Assert.True(ReleaseDirectoryName.IsValidReleaseId(backend));
        // The prefix is the creation time in Unix milliseconds as 12 hex digits, with a dash after
        // the eighth. For example, 0x0000000001ff becomes "00000000-01ff".
        Assert.StartsWith(createdAt.ToUnixTimeMilliseconds().ToString("x12").Insert(8, "-"), backend, StringComparison.Ordinal);
    }

    [Fact]
    public void GarbageCollectionKeepsActiveAndPreviousReleases()
    {
        using var fixture = new ReleaseFixture();
        var store = fixture.Store;
        foreach (var id in new[] { ReleaseFixture.ReleaseId, Other, Third })
            store.CommitStaging(id, store.BeginStaging(id));
        fixture.State.SaveActive(new ReleaseActivationState(Third, DateTimeOffset.UnixEpoch));
        fixture.State.SavePrevious(new ReleaseActivationState(ReleaseFixture.ReleaseId, DateTimeOffset.UnixEpoch));

        var result = new ReleaseGarbageCollector(store, fixture.State).Collect();

        // With Third active and ReleaseId previous, only Other is unreferenced and deleted.
        Assert.Equal([Other], result.DeletedReleaseIds);
        Assert.Equal([ReleaseFixture.ReleaseId, Third], store.ListReleaseIds());
        Assert.Empty(Directory.GetDirectories(fixture.Paths.ReleasesDirectory, ".staging-*"));
    }
}
