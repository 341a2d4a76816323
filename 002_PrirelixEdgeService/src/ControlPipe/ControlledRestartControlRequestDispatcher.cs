/*
 * Serves runtime.restart and module.restart by calling the restart coordinator and turning its
 * outcome into response envelopes. All other operations go to the fallback dispatcher. Runtime
 * restart reads no payload. Module restart first extracts a non-blank module id and rejects the
 * request before the coordinator is called if that fails. Each module outcome kind maps to its own
 * error code. Success payloads carry schema version 1, a UTC timestamp and the status values
 * reported by the coordinator.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service.ControlPipe.Restart;

namespace Prirelix.Edge.Service.ControlPipe;

/// <summary>
/// Dispatches controlled restart operations to the runtime coordinator. The production host
/// attaches self-restart when it constructs the service-owned coordinator.
/// </summary>
internal sealed class ControlledRestartControlRequestDispatcher : IControlRequestDispatcher
{
    /// <summary>
    /// Code and message-key pairs; NotComposed shares one pair between the runtime and module
    /// paths.
    /// </summary>
    private const string InvalidRequestErrorCode = "INVALID_REQUEST";
    private const string InvalidRequestMessageKey = "edge.control.invalidRequest";
    private const string ModuleNotFoundErrorCode = "MODULE_NOT_FOUND";
    private const string ModuleNotFoundMessageKey = "edge.module.notFound";
    private const string ModuleRestartFailedErrorCode = "MODULE_RESTART_FAILED";
    private const string ModuleRestartFailedMessageKey = "edge.module.restartFailed";
    private const string ModuleRestartConflictErrorCode = "MODULE_RESTART_CONFLICT";
    private const string ModuleRestartConflictMessageKey = "edge.module.restartConflict";
    private const string RuntimeNotComposedErrorCode = "RUNTIME_NOT_COMPOSED";
    private const string RuntimeNotComposedMessageKey = "edge.runtime.notComposed";

    /// <summary>
    /// Used both to bind the module restart payload and to serialise every success payload.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = JsonSerializerOptions.Strict;

    private readonly IEdgeRuntimeRestartCoordinator coordinator;
    private readonly IControlRequestDispatcher fallback;
    private readonly TimeProvider timeProvider;

    internal ControlledRestartControlRequestDispatcher(
        IEdgeRuntimeRestartCoordinator coordinator,
        IControlRequestDispatcher fallback,
        TimeProvider? timeProvider = null)
    {
        this.coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        // Defaults to the system clock; an injected provider fixes the generated_at value.
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ValueTask<ControlResponseEnvelope> DispatchAsync(
        ControlRequestEnvelope request,
        ControlPipeClientCapability capability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The capability is not inspected here and is only passed on to the fallback.
        return request.Operation switch
        {
            "runtime.restart" => DispatchRuntimeRestartAsync(request, cancellationToken),
            "module.restart" => DispatchModuleRestartAsync(request, cancellationToken),
            _ => fallback.DispatchAsync(request, capability, cancellationToken),
        };
    }

    private async ValueTask<ControlResponseEnvelope> DispatchRuntimeRestartAsync(
        ControlRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        var outcome = await coordinator.RestartRuntimeAsync(cancellationToken).ConfigureAwait(false);
        // NotComposed is the only runtime outcome treated as an error. Any other kind returns
        // ok=true with OverallStatus copied as reported.
        if (outcome.Kind == EdgeRuntimeRestartOutcomeKind.NotComposed)
        {
            return Error(request, RuntimeNotComposedErrorCode, RuntimeNotComposedMessageKey);
        }

        // The payload schema version is fixed at 1, independent of the envelope's protocol
        // version.
        var payload = new RuntimeRestartPayloadV1(
            1,
            FormatTimestamp(),
            outcome.OverallStatus);
        return Ok(request, payload);
    }

    private async ValueTask<ControlResponseEnvelope> DispatchModuleRestartAsync(
        ControlRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        // A non-object payload, a strict-parse failure or a blank module id all become
        // INVALID_REQUEST before the coordinator is called.
        if (!TryReadModuleId(request.Payload, out var moduleId))
        {
            return Error(request, InvalidRequestErrorCode, InvalidRequestMessageKey);
        }

        var outcome = await coordinator.RestartModuleAsync(moduleId, cancellationToken).ConfigureAwait(false);
        // Restarted uses the null-forgiving operator on ModuleId and State, relying on the
        // coordinator to fill both for that kind. An enum value not listed here throws
        // UnreachableException instead of returning an envelope.
        return outcome.Kind switch
        {
            EdgeModuleRestartOutcomeKind.Restarted => Ok(
                request,
                new ModuleRestartPayloadV1(1, FormatTimestamp(), outcome.ModuleId!, outcome.State!)),
            EdgeModuleRestartOutcomeKind.ModuleNotFound => Error(
                request,
                ModuleNotFoundErrorCode,
                ModuleNotFoundMessageKey),
            EdgeModuleRestartOutcomeKind.Conflict => Error(
                request,
                ModuleRestartConflictErrorCode,
                ModuleRestartConflictMessageKey),
            EdgeModuleRestartOutcomeKind.RestartFailed => Error(
                request,
                ModuleRestartFailedErrorCode,
                ModuleRestartFailedMessageKey),
            EdgeModuleRestartOutcomeKind.NotComposed => Error(
                request,
                RuntimeNotComposedErrorCode,
                RuntimeNotComposedMessageKey),
            _ => throw new UnreachableException("EdgeModuleRestartOutcomeKind is exhaustively handled above."),
        };
    }

    private static bool TryReadModuleId(JsonElement payload, out string moduleId)
    {
        // Assigning empty first gives the out parameter a value on every false return.
        moduleId = string.Empty;
        // Arrays, strings, JSON null and a default (Undefined) element are rejected here, before
        // the deserializer sees them.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        ModuleRestartRequestPayloadV1? request;
        try
        {
            // Only JsonException is caught here, so any other exception from deserialisation
            // propagates to the caller of DispatchAsync.
            request = JsonSerializer.Deserialize<ModuleRestartRequestPayloadV1>(payload, PayloadOptions);
        }
        catch (JsonException)
        {
            return false;
        }

        // A whitespace-only id such as "  " is rejected. Any other value is passed on untrimmed,
        // so " m1 " reaches the coordinator with its spaces.
        if (request is null || string.IsNullOrWhiteSpace(request.ModuleId))
        {
            return false;
        }

        moduleId = request.ModuleId;
        return true;
    }

    /// <summary>
    /// Round-trip "O" format in UTC with invariant culture, so the string ends in "Z" regardless of
    /// host locale.
    /// </summary>
    private string FormatTimestamp() =>
        timeProvider.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    private static ControlResponseEnvelope Ok<TPayload>(ControlRequestEnvelope request, TPayload payload) =>
        new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            true,
            JsonSerializer.SerializeToElement(payload, PayloadOptions),
            null);

    private static ControlResponseEnvelope Error(
        ControlRequestEnvelope request,
        string code,
        string messageKey) =>
        new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            false,
            default,
            new ControlError(code, messageKey, CreateCorrelationId()));

    /// <summary>
    /// The correlation id is 16 random bytes as 32 lowercase hex characters, generated once per
    /// error envelope.
    /// </summary>
    private static string CreateCorrelationId()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
