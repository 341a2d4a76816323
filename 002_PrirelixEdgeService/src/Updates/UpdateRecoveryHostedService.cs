using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Recovers an interrupted update before the control pipe and the module supervisor start. A
/// recovery that fails is logged and the host keeps starting, so the operator can still read the
/// journal; a BootstrapUpdateHandoffException passes through, so the host stops for the updater.
/// </summary>
internal sealed class UpdateRecoveryHostedService : IHostedService
{
    private readonly IProductionUpdateCoordinator coordinator;
    private readonly ILogger<UpdateRecoveryHostedService> logger;

    public UpdateRecoveryHostedService(IProductionUpdateCoordinator coordinator, ILogger<UpdateRecoveryHostedService> logger)
    {
        this.coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var result = await coordinator.RecoverStartupAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            logger.LogError("Update recovery failed with {Reason}; the update operation is {State}.", result.FailureReason, result.State);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
