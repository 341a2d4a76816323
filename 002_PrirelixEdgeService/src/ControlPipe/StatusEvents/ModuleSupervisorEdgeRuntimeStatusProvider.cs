/*
 * Adapts a module supervisor to the runtime status provider. Each GetSnapshot call resolves the
 * current supervisor, reads its states and registry, and pairs each registered module with its
 * state. The two constructors differ only in where the supervisor comes from: one reads a Lazy
 * value, the other reads ModuleSupervisorRuntime.Current on every call. Any caught failure yields
 * an empty snapshot with Generation 0 and ReleaseLoaded false.
 */
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.ControlPipe.StatusEvents;

internal sealed class ModuleSupervisorEdgeRuntimeStatusProvider
    : IEdgeRuntimeStatusProvider
{
    private readonly BuildMetadata build;
    /// <summary>
    /// Held as a delegate so that each snapshot reads the supervisor afresh rather than keeping one
    /// instance.
    /// </summary>
    private readonly Func<ModuleSupervisor> supervisor;
    private readonly TimeProvider timeProvider;

    internal ModuleSupervisorEdgeRuntimeStatusProvider(
        BuildMetadata build,
        Lazy<ModuleSupervisor> supervisor,
        TimeProvider? timeProvider = null
    )
    {
        this.build =
            build ?? throw new ArgumentNullException(nameof(build));
        ArgumentNullException.ThrowIfNull(supervisor);
        // Reading Value is deferred to the first snapshot, so the supervisor is not created at
        // construction.
        this.supervisor = () => supervisor.Value;
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal ModuleSupervisorEdgeRuntimeStatusProvider(
        BuildMetadata build,
        ModuleSupervisorRuntime supervisor,
        TimeProvider? timeProvider = null
    )
    {
        this.build =
            build ?? throw new ArgumentNullException(nameof(build));
        ArgumentNullException.ThrowIfNull(supervisor);
        // Current is read on every call, so a supervisor swapped in later is picked up.
        this.supervisor = () => supervisor.Current;
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public EdgeRuntimeStatusSnapshot GetSnapshot()
    {
        try
        {
            ModuleSupervisor currentSupervisor = supervisor();
            IReadOnlyDictionary<
                string,
                Supervision.Runtime.ModuleRuntimeState
            > states = currentSupervisor.CurrentStates();
            // The indexer throws KeyNotFoundException for a registered module with no state, which
            // sends the whole call to the empty fallback.
            EdgeModuleStatusSnapshot[] modules = currentSupervisor
                .Registry()
                .Modules.Select(module => new EdgeModuleStatusSnapshot(
                    module.Id,
                    module.Required,
                    states[module.Id]
                ))
                .ToArray();

            // Generation 1 and ReleaseLoaded true mark a successful read, as opposed to the
            // 0/false failure snapshot.
            return new(
                build,
                timeProvider.GetUtcNow(),
                Generation: 1,
                ReleaseLoaded: true,
                modules
            );
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException
        )
        {
            // An empty module list here makes EdgeRuntimeOverallStatusEvaluator report Unknown.
            return new(
                build,
                timeProvider.GetUtcNow(),
                Generation: 0,
                ReleaseLoaded: false,
                []
            );
        }
    }
}
