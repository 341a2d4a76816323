/*
 * Handles the runtime.diagnostics.collect operation itself and forwards every other request,
 * together with its capability, to a fallback dispatcher. A collect request runs the diagnostics
 * collector once and turns its outcome into a response envelope. A collected bundle becomes a
 * version-1 payload stamped with the current UTC time. The other outcomes become an error carrying
 * a fixed code, a message key and a fresh random correlation id. Exceptions thrown by the
 * collector are not caught here.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service.ControlPipe.Diagnostics;

namespace Prirelix.Edge.Service.ControlPipe;

/// <summary>
/// Routes <c>runtime.diagnostics.collect</c> to the local Diagnostics collector and
/// delegates every other operation to the fallback dispatcher.
/// </summary>
internal sealed class DiagnosticsCollectControlRequestDispatcher : IControlRequestDispatcher
{
    /// <summary>
    /// Error code and message key pairs used by the two failure outcomes of a collect request.
    /// </summary>
    private const string RuntimeNotComposedErrorCode = "RUNTIME_NOT_COMPOSED";
    private const string RuntimeNotComposedMessageKey = "edge.runtime.notComposed";
    private const string DiagnosticsCollectFailedErrorCode = "DIAGNOSTICS_COLLECT_FAILED";
    private const string DiagnosticsCollectFailedMessageKey = "edge.diagnostics.collectFailed";
    /// <summary>
    /// Every payload serialized by Ok uses these strict options.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = JsonSerializerOptions.Strict;

    private readonly IEdgeRuntimeDiagnosticsCollector collector;
    private readonly IControlRequestDispatcher fallback;
    /// <summary>
    /// Injected so timestamps can be controlled; when none is given, the system clock is used.
    /// </summary>
    private readonly TimeProvider timeProvider;

    internal DiagnosticsCollectControlRequestDispatcher(
        IEdgeRuntimeDiagnosticsCollector collector,
        IControlRequestDispatcher fallback,
        TimeProvider? timeProvider = null)
    {
        this.collector = collector ?? throw new ArgumentNullException(nameof(collector));
        this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ValueTask<ControlResponseEnvelope> DispatchAsync(
        ControlRequestEnvelope request,
        ControlPipeClientCapability capability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // This is an exact, case-sensitive match; only the fallback receives the capability, and
        // the collect path does not take it.
        return request.Operation == "runtime.diagnostics.collect"
            ? DispatchCollectAsync(request, cancellationToken)
            : fallback.DispatchAsync(request, capability, cancellationToken);
    }

    private async ValueTask<ControlResponseEnvelope> DispatchCollectAsync(
        ControlRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        var outcome = await collector.CollectAsync(cancellationToken).ConfigureAwait(false);
        // The null-forgiving reads rely on the collector setting BundleId, FileName and
        // IncludedSections whenever it reports Collected.
        return outcome.Kind switch
        {
            EdgeRuntimeDiagnosticsCollectOutcomeKind.Collected => Ok(request, new RuntimeDiagnosticsCollectPayloadV1(
                1,
                FormatTimestamp(),
                outcome.BundleId!,
                outcome.FileName!,
                outcome.ModuleCount,
                outcome.HealthyModuleCount,
                outcome.IncludedSections!)),
            EdgeRuntimeDiagnosticsCollectOutcomeKind.WriteFailed => Error(
                request,
                DiagnosticsCollectFailedErrorCode,
                DiagnosticsCollectFailedMessageKey),
            EdgeRuntimeDiagnosticsCollectOutcomeKind.NotComposed => Error(
                request,
                RuntimeNotComposedErrorCode,
                RuntimeNotComposedMessageKey),
            _ => throw new UnreachableException("EdgeRuntimeDiagnosticsCollectOutcomeKind is exhaustively handled above."),
        };
    }

    /// <summary>
    /// Formats the protocol timestamp as a round-trip ISO-8601 UTC string
    /// (e.g. <c>2026-01-02T03:04:05.0000000Z</c>).
    /// </summary>
    private string FormatTimestamp() =>
        timeProvider.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// The response echoes the request id so the client can match it, marks success as true and
    /// leaves the error null.
    /// </summary>
    private static ControlResponseEnvelope Ok<TPayload>(ControlRequestEnvelope request, TPayload payload)
        where TPayload : notnull => new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            true,
            JsonSerializer.SerializeToElement(payload, PayloadOptions),
            null);

    /// <summary>
    /// Success is false and the payload is null, and each error gets its own correlation id.
    /// </summary>
    private static ControlResponseEnvelope Error(
        ControlRequestEnvelope request,
        string code,
        string messageKey) => new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            false,
            null,
            new ControlError(code, messageKey, CreateCorrelationId()));

    private static string CreateCorrelationId()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        // 16 random bytes become 32 hex characters, lowercased after conversion; for example,
        // bytes 0xAB 0x01 give AB01 and then ab01.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
