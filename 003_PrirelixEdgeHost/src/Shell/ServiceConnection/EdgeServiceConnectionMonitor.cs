using System.IO.Pipes;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Host.Shell.ServiceConnection;

/// <summary>
/// Follows the local service by asking it for status and overview over the control pipe at a fixed
/// interval. Connecting is reported once before the first answer; afterwards every round reports
/// Connected with the payloads, or Unavailable when the service could not be asked.
/// </summary>
internal sealed class EdgeServiceConnectionMonitor
{
    private static readonly JsonSerializerOptions PayloadOptions = JsonSerializerOptions.Strict;
    private static readonly JsonElement EmptyPayload = JsonDocument.Parse("{}").RootElement;
    private readonly string pipeName;
    private readonly TimeSpan interval;

    internal EdgeServiceConnectionMonitor() : this(ControlProtocolV1.PipeName, TimeSpan.FromSeconds(2)) { }

    internal EdgeServiceConnectionMonitor(string pipeName, TimeSpan interval)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        this.pipeName = pipeName;
        this.interval = interval;
    }

    /// <summary>
    /// Raised on a thread-pool thread; UI callers marshal to their dispatcher.
    /// </summary>
    internal event EventHandler<EdgeServiceConnectionChangedEventArgs>? ConnectionChanged;

    /// <summary>
    /// Runs until the token is cancelled, which ends the task as cancelled.
    /// </summary>
    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        ConnectionChanged?.Invoke(this, new EdgeServiceConnectionChangedEventArgs(EdgeServiceConnectionState.Connecting, null));
        while (true)
        {
            var change = await PollAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            ConnectionChanged?.Invoke(this, change);
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<EdgeServiceConnectionChangedEventArgs> PollAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var connection = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // One 3-second budget covers connect and both round trips, as for the diagnostics client.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(TimeSpan.FromSeconds(3));
            await connection.ConnectAsync(budget.Token).ConfigureAwait(false);
            var status = await RequestAsync<RuntimeStatusPayloadV1>(connection, ControlOperations.RuntimeStatusGet, budget.Token).ConfigureAwait(false) ??
                throw new EdgeServiceConnectionException(EdgeServiceConnectionFailure.ServiceRejected);
            // The overview only adds module rows, so a refused overview leaves the host and service
            // rows rather than marking the service unavailable.
            var overview = await RequestAsync<RuntimeOverviewPayloadV1>(connection, ControlOperations.RuntimeOverviewGet, budget.Token).ConfigureAwait(false);
            return new EdgeServiceConnectionChangedEventArgs(EdgeServiceConnectionState.Connected, status, overview);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested && !EdgeHostExceptionPolicy.IsFatal(exception))
        {
            return new EdgeServiceConnectionChangedEventArgs(EdgeServiceConnectionState.Unavailable, null);
        }
    }

    /// <summary>
    /// Returns null when the service answers with an error; a closed connection or an unreadable
    /// payload throws.
    /// </summary>
    private static async Task<T?> RequestAsync<T>(Stream connection, string operation, CancellationToken cancellationToken)
        where T : class
    {
        string requestId = "edgehost-" + Guid.NewGuid().ToString("N");
        await ControlFrameCodec.WriteRequestAsync(connection, new ControlRequestEnvelope(ControlProtocolV1.SchemaVersion, requestId, operation, EmptyPayload), cancellationToken).ConfigureAwait(false);
        var response = await ControlFrameCodec.ReadResponseAsync(connection, requestId, cancellationToken).ConfigureAwait(false) ??
            throw new EdgeServiceConnectionException(EdgeServiceConnectionFailure.PipeUnavailable);
        return response is { Ok: true, Payload: { } payload }
            ? payload.Deserialize<T>(PayloadOptions) ?? throw new EdgeServiceConnectionException(EdgeServiceConnectionFailure.InvalidResponse)
            : null;
    }
}
