/*
 * Checks the caller's capability before any inner dispatcher runs. The required capability comes
 * from ControlOperationAuthorizationPolicy. A caller below that level gets a FORBIDDEN envelope at
 * once. Operations the caller qualifies for, and operations with no listed requirement, pass to
 * the inner dispatcher with the same arguments.
 */
using System.Security.Cryptography;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Service.ControlPipe;

/// <summary>
/// Enforces the RPC/SignalR authorization matrix at the transport boundary.
/// An insufficient capability returns the stable FORBIDDEN envelope without reaching service methods.
/// </summary>
internal sealed class AuthorizationControlRequestDispatcher : IControlRequestDispatcher
{
    internal const string ErrorCode = "FORBIDDEN";
    internal const string MessageKey = "edge.control.forbidden";

    private readonly IControlRequestDispatcher inner;

    internal AuthorizationControlRequestDispatcher(IControlRequestDispatcher inner)
    {
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public ValueTask<ControlResponseEnvelope> DispatchAsync(
        ControlRequestEnvelope request,
        ControlPipeClientCapability capability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var requiredCapability = ControlOperationAuthorizationPolicy.RequiredCapability(request.Operation);
        // The less-than test compares enum values, so a higher capability satisfies a lower
        // requirement. For example, Operator may call runtime.status.get (Viewer) but is refused
        // runtime.repair (Administrator). A null requirement skips the check entirely.
        if (requiredCapability is not null && capability < requiredCapability.Value)
        {
            return ValueTask.FromResult(Forbidden(request));
        }

        return inner.DispatchAsync(request, capability, cancellationToken);
    }

    /// <summary>
    /// The correlation id is fresh per refusal; the request id is echoed so the client can match
    /// the refusal.
    /// </summary>
    private static ControlResponseEnvelope Forbidden(ControlRequestEnvelope request) =>
        new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            false,
            default,
            new ControlError(ErrorCode, MessageKey, CreateCorrelationId()));

    private static string CreateCorrelationId()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
