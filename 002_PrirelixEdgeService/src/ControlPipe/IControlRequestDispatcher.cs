/*
 * Turns a control request envelope into a response envelope, taking the calling client's
 * capability level as an input alongside the request.
 */
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Service.ControlPipe
{
    internal interface IControlRequestDispatcher
    {
        ValueTask<ControlResponseEnvelope> DispatchAsync(
            ControlRequestEnvelope request,
            ControlPipeClientCapability capability,
            CancellationToken cancellationToken);
    }
}
