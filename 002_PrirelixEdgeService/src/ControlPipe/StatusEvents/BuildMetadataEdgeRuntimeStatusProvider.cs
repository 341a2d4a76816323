/*
 * Produces runtime status snapshots from fixed build metadata and the current time, with no
 * modules and the fixed values 0 and false.
 */
using Prirelix.Edge.Contracts.Runtime;

namespace Prirelix.Edge.Service.ControlPipe.StatusEvents;
internal sealed class BuildMetadataEdgeRuntimeStatusProvider : IEdgeRuntimeStatusProvider
{
    private static readonly IReadOnlyList<EdgeModuleStatusSnapshot> NoModules = Array.Empty<EdgeModuleStatusSnapshot>();

    private readonly BuildMetadata build;
    private readonly TimeProvider timeProvider;

    internal BuildMetadataEdgeRuntimeStatusProvider(
        BuildMetadata build,
        TimeProvider? timeProvider = null)
    {
        this.build = build ?? throw new ArgumentNullException(nameof(build));
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Each call builds a new snapshot with a fresh timestamp; because the module list is the
    /// shared empty one, module counts derived from it are zero.
    /// </summary>
    public EdgeRuntimeStatusSnapshot GetSnapshot()
    {
        return new EdgeRuntimeStatusSnapshot(
            build,
            timeProvider.GetUtcNow(),
            0,
            false,
            NoModules);
    }
}
