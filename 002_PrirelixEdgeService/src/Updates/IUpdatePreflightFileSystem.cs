using System.IO;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Thin seam over the few file system / drive capacity queries
/// <see cref="UpdatePreflightCheck"/> needs.
/// </summary>
/// <remarks>
/// Abstracting these instead of calling <see cref="DriveInfo"/> and <see cref="Directory"/>/<see cref="File"/>
/// statically lets the reachability tests drive every
/// <see cref="UpdatePreflightFailureReason"/> value directly without needing a real ProgramData
/// unavailability event or real disk exhaustion, which is not reliably reproducible on a developer
/// workstation. No other part of the system abstracts the file system this way; this seam is intentionally
/// scoped to the update preflight workflow.
/// </remarks>
internal interface IUpdatePreflightFileSystem
{
    /// <summary>
    /// Whether <paramref name="path"/> refers to an existing, readable directory.
    /// </summary>
    bool DirectoryIsReadable(string path);

    /// <summary>
    /// Whether <paramref name="path"/> refers to an existing directory that can be written to.
    /// </summary>
    bool DirectoryIsWritable(string path);

    /// <summary>
    /// The free space, in bytes, available on the drive containing <paramref name="path"/>.
    /// </summary>
    long GetAvailableFreeBytes(string path);
}
