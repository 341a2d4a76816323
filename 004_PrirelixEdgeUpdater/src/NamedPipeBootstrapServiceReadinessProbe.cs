/*
 * Polls the control pipe with runtime.status.get until the build component version in the reply
 * equals the expected one, or throws TimeoutException once the deadline passes. Each attempt opens
 * a fresh pipe connection and sends one request within the time left. Any failure other than the
 * three fatal kinds counts as "not ready yet". Between attempts the probe sleeps 500 ms, or less
 * near the deadline.
 */
using System.IO.Pipes;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Updater;

/// <summary>
/// Asks the service over the control pipe for runtime.status.get until the build it reports has
/// the expected component version.
/// </summary>
internal sealed class NamedPipeBootstrapServiceReadinessProbe : IBootstrapServiceReadinessProbe
{
    /// <summary>
    /// Example: with 300 ms left after a failed attempt, the sleep is 300 ms. The loop then finds
    /// the deadline passed and throws.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly JsonSerializerOptions PayloadOptions = JsonSerializerOptions.Strict;

    private readonly string pipeName;

    internal NamedPipeBootstrapServiceReadinessProbe() : this(ControlProtocolV1.PipeName) { }

    internal NamedPipeBootstrapServiceReadinessProbe(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        this.pipeName = pipeName;
    }

    public void WaitForReady(string expectedServiceVersion, TimeSpan timeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedServiceVersion);
        // The deadline is fixed once, so time spent connecting and sleeping all counts against the
        // same timeout.
        var deadlineUtc = DateTimeOffset.UtcNow + timeout;
        // Each attempt gets only the time left, and a zero or negative timeout throws straight away
        // without asking.
        while (DateTimeOffset.UtcNow < deadlineUtc)
        {
            // A failed attempt yields null, which never equals the non-empty expected version, so
            // failures simply lead to another round.
            if (string.Equals(TryGetServiceVersion(deadlineUtc - DateTimeOffset.UtcNow), expectedServiceVersion, StringComparison.Ordinal))
            {
                return;
            }

            var remaining = deadlineUtc - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                Thread.Sleep(remaining < PollInterval ? remaining : PollInterval);
            }
        }

        throw new TimeoutException();
    }

    private string? TryGetServiceVersion(TimeSpan budget)
    {
        try
        {
            // WaitForReady is synchronous, so the async pipe exchange is blocked on here.
            return GetServiceVersionAsync(budget).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // A service that is still starting, restarting or answering badly is asked again until
            // the deadline.
            return null;
        }
    }

    private async Task<string?> GetServiceVersionAsync(TimeSpan budget)
    {
        using var connection = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // A single budget covers connect, write and read together.
        using var cancellation = new CancellationTokenSource(budget);
        await connection.ConnectAsync(cancellation.Token).ConfigureAwait(false);
        string requestId = "edgeupdater-" + Guid.NewGuid().ToString("N");
        using var emptyPayload = JsonDocument.Parse("{}");
        var request = new ControlRequestEnvelope(ControlProtocolV1.SchemaVersion, requestId, ControlOperations.RuntimeStatusGet, emptyPayload.RootElement);
        await ControlFrameCodec.WriteRequestAsync(connection, request, cancellation.Token).ConfigureAwait(false);
        var response = await ControlFrameCodec.ReadResponseAsync(connection, requestId, cancellation.Token).ConfigureAwait(false);
        // An error reply or a reply without a payload means "not ready", not failure.
        if (response is not { Ok: true, Payload: { } payload })
        {
            return null;
        }

        // A payload that deserializes to null also gives null, and the probe asks again.
        return payload.Deserialize<RuntimeStatusPayloadV1>(PayloadOptions)?.Build.ComponentVersion;
    }

    /// <summary>
    /// Only these three escape TryGetServiceVersion; every other exception is retried.
    /// </summary>
    private static bool IsFatal(Exception exception) => exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
