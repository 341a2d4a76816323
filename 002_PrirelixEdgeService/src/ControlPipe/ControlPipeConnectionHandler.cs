/*
 * Serves one accepted control-pipe connection as a request/response loop: read a framed request,
 * make sure the client's capability is known, pass both to the dispatcher, and write the response
 * back. Protocol, I/O and disposal errors on a read or a write end the loop quietly, and the
 * caller disposes the connection. Exceptions from the dispatcher are not caught here and reach the
 * caller.
 */
using System.IO.Pipes;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Service.ControlPipe;

internal sealed class ControlPipeConnectionHandler
{
    private readonly IControlRequestDispatcher dispatcher;

    internal ControlPipeConnectionHandler(IControlRequestDispatcher dispatcher)
    {
        this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    internal async Task RunAsync(NamedPipeServerStream connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Cached for the life of the connection, so identity is resolved at most once however many
        // requests arrive.
        ControlPipeClientCapability? capability = null;

        // Cancellation is checked only between requests; a pending read or write depends on the
        // token passed to the codec.
        while (!cancellationToken.IsCancellationRequested)
        {
            ControlRequestEnvelope? request;
            try
            {
                request = await ControlFrameCodec.ReadRequestAsync(connection, cancellationToken).ConfigureAwait(false);
            }
            catch (ControlProtocolException)
            {
                break;
            }
            catch (IOException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            if (request is null)
            {
                // A null request ends the connection without writing a response.
                return;
            }

            // Impersonation requires data to have been read from the client, so
            // identity is resolved lazily on the first request of this connection.
            if (capability is null)
            {
                try
                {
                    capability = ControlPipeClientIdentityResolver.Resolve(connection);
                }
                catch (ControlPipeIdentityException)
                {
                    // An unresolvable identity ends the connection before anything is dispatched,
                    // so that request gets no response.
                    break;
                }
            }

            var response = await dispatcher
                .DispatchAsync(request, capability.Value, cancellationToken)
                .ConfigureAwait(false);

            try
            {
                await ControlFrameCodec.WriteResponseAsync(connection, response, cancellationToken).ConfigureAwait(false);
            }
            catch (ControlProtocolException)
            {
                break;
            }
            catch (IOException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }
}

internal sealed class ControlPipeIdentityException : Exception
{
    /// <summary>
    /// Carries only a fixed message key; the resolver does not attach the original exception.
    /// </summary>
    internal ControlPipeIdentityException() : base("edge.control.identityResolutionFailed")
    {
    }
}
