using System.IO.Pipes;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service.ControlPipe;

namespace Prirelix.Edge.Tests.Host;

/// <summary>
/// Serves a service dispatcher chain on a pipe the way ControlPipeConnectionHandler does once it
/// knows the caller's capability (which it cannot resolve on Linux; here always Viewer): one
/// connection at a time, any number of requests per connection. Disposing it takes the pipe away.
/// </summary>
internal sealed class ServedControlPipe : IAsyncDisposable
{
    private readonly CancellationTokenSource stopping = new();
    private readonly Task serving;

    internal ServedControlPipe(string pipeName, IControlRequestDispatcher dispatcher) =>
        serving = Task.Run(() => ServeAsync(pipeName, dispatcher, stopping.Token));

    private static async Task ServeAsync(string pipeName, IControlRequestDispatcher dispatcher, CancellationToken cancellationToken)
    {
        while (true)
        {
            await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync(cancellationToken);
            try
            {
                while (await ControlFrameCodec.ReadRequestAsync(server, cancellationToken) is { } request)
                {
                    var response = await dispatcher.DispatchAsync(request, ControlPipeClientCapability.Viewer, cancellationToken);
                    await ControlFrameCodec.WriteResponseAsync(server, response, cancellationToken);
                }
            }
            catch (IOException)
            {
                // The client went away mid-exchange; wait for the next one.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
    }
}
