using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Supervision.Orchestration;

/// <summary>
/// Decides whether a freshly started module is ready, from its health policy. A process module is
/// ready once it has kept running for its stabilization time. An HTTP module must first answer its
/// loopback health URL with a success status within the startup timeout, and then keep running
/// and answering for its stabilization time. An exited process is never ready.
/// </summary>
internal sealed class ModuleStartupHealthGate : IModuleStartupHealthGate, IDisposable
{
    /// <summary>
    /// How often a process module is checked for an early exit while it stabilizes.
    /// </summary>
    private static readonly TimeSpan ProcessPollInterval = TimeSpan.FromMilliseconds(250);

    private readonly TimeProvider timeProvider;
    private readonly HttpClient httpClient;

    internal ModuleStartupHealthGate(TimeProvider timeProvider)
    {
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // Each request is bounded by the module's own request timeout, so the client has none.
        httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    public Task<bool> WaitUntilReadyAsync(
        WindowsModuleV1 module,
        ManagedModuleProcess process,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(module);
        ArgumentNullException.ThrowIfNull(process);

        return module.Health switch
        {
            WindowsModuleHttpHealthV1 http => WaitForHttpAsync(http, process, cancellationToken),
            WindowsModuleProcessHealthV1 processHealth =>
                WaitForProcessAsync(processHealth, process, cancellationToken),
            _ => Task.FromResult(false),
        };
    }

    public void Dispose() => httpClient.Dispose();

    private async Task<bool> WaitForProcessAsync(
        WindowsModuleProcessHealthV1 health,
        ManagedModuleProcess process,
        CancellationToken cancellationToken)
    {
        TimeSpan stabilization = TimeSpan.FromSeconds(health.StabilizationSeconds);
        TimeSpan startupTimeout = TimeSpan.FromSeconds(health.StartupTimeoutSeconds);
        long startedAt = timeProvider.GetTimestamp();
        while (true)
        {
            if (HasExited(process))
            {
                return false;
            }

            TimeSpan elapsed = timeProvider.GetElapsedTime(startedAt);
            if (elapsed >= stabilization)
            {
                return true;
            }

            // A stabilization time longer than the startup timeout can never be met.
            if (elapsed >= startupTimeout)
            {
                return false;
            }

            TimeSpan remaining = stabilization - elapsed;
            await DelayAsync(remaining < ProcessPollInterval ? remaining : ProcessPollInterval, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task<bool> WaitForHttpAsync(
        WindowsModuleHttpHealthV1 health,
        ManagedModuleProcess process,
        CancellationToken cancellationToken)
    {
        Uri url = new(health.Url, UriKind.Absolute);
        TimeSpan startupTimeout = TimeSpan.FromSeconds(health.StartupTimeoutSeconds);
        TimeSpan stabilization = TimeSpan.FromSeconds(health.StabilizationSeconds);
        TimeSpan interval = TimeSpan.FromSeconds(health.IntervalSeconds);
        TimeSpan requestTimeout = TimeSpan.FromSeconds(health.RequestTimeoutSeconds);
        long startedAt = timeProvider.GetTimestamp();
        long? healthySince = null;
        int consecutiveFailures = 0;
        while (true)
        {
            if (HasExited(process))
            {
                return false;
            }

            bool healthy = await ProbeAsync(url, requestTimeout, cancellationToken).ConfigureAwait(false);
            if (healthy)
            {
                consecutiveFailures = 0;
                healthySince ??= timeProvider.GetTimestamp();
                if (timeProvider.GetElapsedTime(healthySince.Value) >= stabilization)
                {
                    return !HasExited(process);
                }
            }
            else if (healthySince is null)
            {
                // Failures before the first success only count against the startup timeout.
                if (timeProvider.GetElapsedTime(startedAt) >= startupTimeout)
                {
                    return false;
                }
            }
            else if (++consecutiveFailures >= health.FailureThreshold)
            {
                // Once answered, the module may miss fewer probes in a row than the threshold
                // while it stabilizes.
                return false;
            }

            await DelayAsync(interval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<bool> ProbeAsync(
        Uri url,
        TimeSpan requestTimeout,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = new(requestTimeout, timeProvider);
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using HttpResponseMessage response = await httpClient
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The request timed out, which counts as a failed probe.
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static bool HasExited(ManagedModuleProcess process) =>
        process.PollHealth().State == ModuleProcessHealthState.Exited;

    private Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        delay <= TimeSpan.Zero
            ? Task.CompletedTask
            : Task.Delay(delay, timeProvider, cancellationToken);
}
