/*
 * Terminal dispatcher that answers every request with an OPERATION_NOT_IMPLEMENTED failure. The
 * response echoes the request id and carries a new correlation id. The capability and cancellation
 * token are not used.
 */
using System.Security.Cryptography;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Service.ControlPipe;

internal sealed class UnimplementedControlRequestDispatcher : IControlRequestDispatcher
{
    internal const string ErrorCode = "OPERATION_NOT_IMPLEMENTED";
    internal const string MessageKey = "edge.control.operationNotImplemented";

    public ValueTask<ControlResponseEnvelope> DispatchAsync(
        ControlRequestEnvelope request,
        ControlPipeClientCapability capability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ControlError error = new(ErrorCode, MessageKey, CreateCorrelationId());
        ControlResponseEnvelope response = new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            false,
            null,
            error);
        return ValueTask.FromResult(response);
    }

    private static string CreateCorrelationId()
    {
        // 16 random bytes give a 32-character lowercase hex id, newly generated for each response.
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
