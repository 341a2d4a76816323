using Microsoft.Extensions.Hosting;
using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.Diagnostics;

/// <summary>
/// Registered as the first hosted service, so its start record is written before any other
/// service starts and its stop record after all of them have stopped. Both are
/// <c>service.lifecycle</c> records, which the Event Log sink mirrors as event 1000.
/// </summary>
internal sealed class EdgeServiceLifecycleEventLogger : IHostedService
{
    private readonly StructuredLogger logger;

    public EdgeServiceLifecycleEventLogger(StructuredLogger logger)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Write("start");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Write("stop");
        return Task.CompletedTask;
    }

    private void Write(string action) => logger.Write(new StructuredLogEvent(
        StructuredLogValue.SafeMetadata("INFO"),
        StructuredLogValue.SafeMetadata("service.lifecycle"),
        StructuredLogValue.SafeMetadata(action),
        StructuredLogValue.SafeMetadata("success")));
}
