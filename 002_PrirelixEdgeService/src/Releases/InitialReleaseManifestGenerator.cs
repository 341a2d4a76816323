/*
 * Builds a local release from an install directory: picks the candidate components whose sources
 * exist, zips each into the artifacts folder, and for file sources checks the reported migration
 * storages and adds the maintenance tool and migration-info.json to that zip. Each finished zip is
 * hashed and sized for its artifact entry, and the matching module entry shares its artifact id.
 * The manifest and module set are validated together before the three output files are written. A
 * publication identity fixes the ids and creation time; without one, new version-7 GUIDs and the
 * current UTC time are used.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Contracts.Runtime;

namespace Prirelix.Edge.Service.Releases;

internal static class InitialReleaseManifestGenerator
{
    /// <summary>
    /// Formatted with the invariant culture, so output does not depend on the machine's locale.
    /// </summary>
    private const string CreatedAtFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    internal static void Generate(string installDirectory, string outputDirectory, BuildMetadata buildMetadata, IMigrationInfoReader? migrationInfoReader = null, ReleasePublicationIdentity? publication = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentNullException.ThrowIfNull(buildMetadata);
        var artifactsDirectory = Path.Combine(outputDirectory, "artifacts");
        Directory.CreateDirectory(artifactsDirectory);
        // Without component-versions.json every artifact and the release take the build's
        // component version.
        var componentVersions = InitialReleaseComponentVersions.Load(installDirectory, buildMetadata.ComponentVersion);
        // A directory source counts only if it holds at least one entry; absent components are
        // skipped rather than failing.
        var selected = InitialReleaseLayout.Candidates
            .Where(component => IsPresent(component.SourceKind, Path.Combine(installDirectory, component.SourceRelativePath.Replace('/', Path.DirectorySeparatorChar))))
            .ToList();
        // When the backend is packaged too, the printer adapter module declares a dependency on
        // it.
        var hasCoLocatedBackend = selected.Any(component => component.Component == "pos-edge");
        migrationInfoReader ??= new BinaryMigrationInfoReader();
        var artifacts = new List<ReleaseArtifactV1>();
        var modules = new List<WindowsModuleV1>();
        foreach (var component in selected)
        {
            var sourcePath = Path.Combine(installDirectory, component.SourceRelativePath.Replace('/', Path.DirectorySeparatorChar));
            using var executableSource = component.SourceKind == InitialReleaseSourceKind.File
                ? File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read)
                : null;
            IReadOnlyList<BinaryStorageMigrationInfo>? migrationInfo = null;
            if (component.SourceKind == InitialReleaseSourceKind.File)
            {
                var storages = migrationInfoReader.Read(sourcePath);
                // Both lists are sorted ordinally before comparing, so order is ignored but counts
                // matter: ["edge-guests","pos-backend"] matches for pos-edge, while
                // ["pos-backend"] or a repeated id throws.
                var expectedStorages = component.Component == "pos-edge"
                    ? new[] { "pos-backend", "edge-guests" }
                    : new[] { "windows-printers" };
                if (!storages.Select(storage => storage.StorageId).Order(StringComparer.Ordinal).SequenceEqual(expectedStorages.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                    throw new InvalidDataException("edge.release.migrationInfoInvalid");
                migrationInfo = storages;
            }
            var packagedZipPath = Path.Combine(artifactsDirectory, component.ZipFileName);
            // For file sources the zip is created with CreateNew, so a zip left from an earlier
            // run in the same output folder throws.
            CreateZip(component.SourceKind, sourcePath, packagedZipPath);
            if (migrationInfo is not null)
            {
                // The maintenance tool is looked up by the component's file name, e.g.
                // Prirelix.Edge.Backend.exe gives Prirelix.Edge.Backend.SqliteMaintenance.exe; a
                // missing tool throws from File.Open.
                var maintenancePath = Path.Combine(installDirectory, "Prirelix.Edge.Service", $"{Path.GetFileNameWithoutExtension(sourcePath)}.SqliteMaintenance.exe");
                using var maintenanceSource = File.Open(maintenancePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The zip is reopened in Update mode to append entries. Disposing the archive at
                // the end of this block is what writes them before the file is read for hashing.
                using (var packagedStream = new FileStream(packagedZipPath, FileMode.Open, FileAccess.ReadWrite))
                using (var archive = new ZipArchive(packagedStream, ZipArchiveMode.Update))
                {
                    DeterministicReleaseZip.AddFile(archive, maintenancePath, Path.GetFileName(maintenancePath));
                    var migrationInfoEntry = archive.CreateEntry("migration-info.json", CompressionLevel.Optimal);
                    // A fixed timestamp keeps the entry identical across builds.
                    migrationInfoEntry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using var migrationInfoStream = migrationInfoEntry.Open();
                    JsonSerializer.Serialize(migrationInfoStream, new BinaryMigrationInfo(migrationInfo), JsonSerializerOptions.Strict);
                }
            }
            // Hash and size come from the finished zip, including any appended entries; the hash
            // is lowercase hex.
            var bytes = File.ReadAllBytes(packagedZipPath);
            var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // The same id goes into the artifact and its module entry, linking the two.
            var artifactId = publication?.ArtifactId(component.Component) ?? Guid.CreateVersion7().ToString("D");
            artifacts.Add(new(
                artifactId,
                component.Component,
                componentVersions.Get(component.Component),
                InitialReleaseLayout.PlatformWindows,
                InitialReleaseLayout.ArchitectureAmd64,
                InitialReleaseLayout.ZipMediaType,
                "local-artifact:" + component.ZipFileName,
                sha256,
                bytes.LongLength,
                InitialReleaseLayout.UnsignedLocalBuildReference,
                InitialReleaseLayout.LocalSbomReferencePrefix + component.Component));
            if (InitialReleaseLayout.TryCreateModule(component, artifactId, hasCoLocatedBackend) is { } module)
                modules.Add(module);
        }
        var manifest = new ReleaseManifestV1(
            ReleaseContractV1.SchemaVersion,
            publication?.ReleaseId ?? Guid.CreateVersion7().ToString("D"),
            componentVersions.ReleaseVersion,
            (publication?.CreatedAt ?? DateTimeOffset.UtcNow).ToString(CreatedAtFormat, CultureInfo.InvariantCulture),
            buildMetadata.SourceCommit,
            artifacts,
            new ReleaseCompatibilityV1(null, null, null, null, null),
            "forward-only");
        var moduleSet = new WindowsModuleSetV1(ReleaseContractV1.SchemaVersion, modules);
        // Validation runs before any manifest file is written, so a failure leaves no manifest
        // output, though the zips already written stay in the artifacts folder.
        ReleaseContractValidator.Validate(moduleSet, manifest);
        var manifestBytes = ReleaseContractJson.SerializeManifest(manifest);
        // The digest covers the exact bytes written, so the .sha256 file matches
        // release-manifest.json on disk.
        var manifestDigest = Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
        File.WriteAllBytes(Path.Combine(outputDirectory, "release-manifest.json"), manifestBytes);
        File.WriteAllText(Path.Combine(outputDirectory, "release-manifest.json.sha256"), manifestDigest);
        File.WriteAllBytes(Path.Combine(outputDirectory, "windows-module-set.json"), ReleaseContractJson.SerializeModuleSet(moduleSet));
    }

    /// <summary>
    /// An unknown source kind counts as absent, so the component is skipped.
    /// </summary>
    private static bool IsPresent(InitialReleaseSourceKind sourceKind, string sourcePath) => sourceKind switch
    {
        InitialReleaseSourceKind.File => File.Exists(sourcePath),
        InitialReleaseSourceKind.Directory => Directory.Exists(sourcePath) && Directory.EnumerateFileSystemEntries(sourcePath).Any(),
        _ => false,
    };

    /// <summary>
    /// A directory source is written whole by WriteDirectory; a file source becomes a single-entry
    /// zip named after the file.
    /// </summary>
    private static void CreateZip(InitialReleaseSourceKind sourceKind, string sourcePath, string zipPath)
    {
        if (sourceKind == InitialReleaseSourceKind.Directory)
        {
            DeterministicReleaseZip.WriteDirectory(sourcePath, zipPath);
            return;
        }

        using var zipStream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);
        DeterministicReleaseZip.AddFile(archive, sourcePath, Path.GetFileName(sourcePath));
    }
}
