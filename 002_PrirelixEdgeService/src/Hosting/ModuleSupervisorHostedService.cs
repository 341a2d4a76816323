/*
 * Adapts module supervision to the .NET host's start, stop and dispose calls. Each constructor
 * sets exactly one backend: the runtime from dependency injection or a lazily created supervisor.
 * Every method uses the runtime when present and otherwise falls back to the lazy supervisor.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Exposes the single Edge lifecycle owner to host construction.
/// The live implementation is registered before the .NET Host builds hosted
/// services, while the service remains constructible in focused host tests.
/// </summary>
internal sealed class ModuleSupervisorHostedService : IHostedService, IAsyncDisposable
{
    private readonly Lazy<ModuleSupervisor>? supervisor;
    private readonly ModuleSupervisorRuntime? runtime;

    internal ModuleSupervisorHostedService(
        Lazy<ModuleSupervisor> supervisor)
    {
        this.supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
    }

    /// <summary>
    /// ActivatorUtilities picks this constructor, so instances built by the container always take
    /// the runtime path.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    internal ModuleSupervisorHostedService(
        ModuleSupervisorRuntime runtime)
    {
        this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (runtime is not null)
        {
            await runtime.StartAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await supervisor!.Value.StartAllAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (runtime is not null)
        {
            await runtime.StopAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await supervisor!.Value.StopAllAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// With a runtime, disposal is left to the runtime's own owner. Only the lazy supervisor is
    /// disposed here, and reading Value creates it first if it was never used.
    /// </summary>
    public ValueTask DisposeAsync() =>
        runtime is null
            ? supervisor!.Value.DisposeAsync()
            : ValueTask.CompletedTask;
}
