/*
 * Serves three runtime operations: reading the overview, reading settings and applying settings.
 * Every other operation goes to the fallback dispatcher. Reads return the provider or store result
 * directly, and a failed settings read becomes a settings-unavailable error. Applying runs a fixed
 * sequence: deserialize the request, hand it to the settings store with the current time, then ask
 * the restart coordinator to restart the runtime. Only a Restarted outcome yields a success
 * payload, and each failing step stops the sequence with its own error code and a fresh
 * correlation id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service.ControlPipe.Restart;
using Prirelix.Edge.Service.ControlPipe.RuntimeOperations;

namespace Prirelix.Edge.Service.ControlPipe;

internal sealed class RuntimeOperationsControlRequestDispatcher : IControlRequestDispatcher
{
    private static readonly JsonSerializerOptions PayloadOptions =
        JsonSerializerOptions.Strict;
    private const string InvalidRequestErrorCode = "INVALID_REQUEST";
    private const string InvalidRequestMessageKey = "edge.control.invalidRequest";
    private const string SettingsUnavailableErrorCode = "SETTINGS_UNAVAILABLE";
    private const string SettingsUnavailableMessageKey = "edge.settings.unavailable";
    private const string SettingsApplyFailedErrorCode = "SETTINGS_APPLY_FAILED";
    private const string SettingsApplyFailedMessageKey = "edge.settings.applyFailed";
    private const string RuntimeRestartFailedErrorCode = "RUNTIME_RESTART_FAILED";
    private const string RuntimeRestartFailedMessageKey = "edge.runtime.restartFailed";

    private readonly EdgeRuntimeOverviewProvider overviewProvider;
    private readonly EdgeRuntimeSettingsStore settingsStore;
    private readonly IEdgeRuntimeRestartCoordinator restartCoordinator;
    private readonly IControlRequestDispatcher fallback;
    /// <summary>
    /// Supplies every timestamp in this class; a caller can pass its own provider, and null means
    /// the system clock.
    /// </summary>
    private readonly TimeProvider timeProvider;

    internal RuntimeOperationsControlRequestDispatcher(
        EdgeRuntimeOverviewProvider overviewProvider,
        EdgeRuntimeSettingsStore settingsStore,
        IEdgeRuntimeRestartCoordinator restartCoordinator,
        IControlRequestDispatcher fallback,
        TimeProvider? timeProvider = null)
    {
        this.overviewProvider = overviewProvider
            ?? throw new ArgumentNullException(nameof(overviewProvider));
        this.settingsStore = settingsStore
            ?? throw new ArgumentNullException(nameof(settingsStore));
        this.restartCoordinator = restartCoordinator
            ?? throw new ArgumentNullException(nameof(restartCoordinator));
        this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ValueTask<ControlResponseEnvelope> DispatchAsync(
        ControlRequestEnvelope request,
        ControlPipeClientCapability capability,
        CancellationToken cancellationToken)
    {
        // Only the apply operation uses the cancellation token, and an exception from GetOverview
        // is not caught here.
        return request.Operation switch
        {
            "runtime.overview.get" => ValueTask.FromResult(
                Ok(request, overviewProvider.GetOverview())),
            "runtime.settings.get" => ValueTask.FromResult(GetSettings(request)),
            "runtime.settings.apply" => ApplySettingsAsync(request, cancellationToken),
            _ => fallback.DispatchAsync(request, capability, cancellationToken),
        };
    }

    private ControlResponseEnvelope GetSettings(ControlRequestEnvelope request)
    {
        try
        {
            // Any non-fatal exception from the store, of any type, becomes SETTINGS_UNAVAILABLE.
            return Ok(request, settingsStore.GetSettings(timeProvider.GetUtcNow()));
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return Error(
                request,
                SettingsUnavailableErrorCode,
                SettingsUnavailableMessageKey);
        }
    }

    private async ValueTask<ControlResponseEnvelope> ApplySettingsAsync(
        ControlRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        RuntimeSettingsApplyRequestV1? settingsRequest;
        try
        {
            settingsRequest = JsonSerializer.Deserialize<RuntimeSettingsApplyRequestV1>(
                request.Payload,
                PayloadOptions);
        }
        catch (Exception exception) when (
            exception is JsonException or NotSupportedException)
        {
            return Error(
                request,
                InvalidRequestErrorCode,
                InvalidRequestMessageKey);
        }

        // A JSON null payload deserializes without throwing and is rejected here.
        if (settingsRequest is null)
        {
            return Error(request, InvalidRequestErrorCode, InvalidRequestMessageKey);
        }

        RuntimeSettingsPayloadV1 settings;
        try
        {
            settings = settingsStore.Apply(settingsRequest, timeProvider.GetUtcNow());
        }
        catch (ArgumentException)
        {
            return Error(request, InvalidRequestErrorCode, InvalidRequestMessageKey);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return Error(
                request,
                SettingsApplyFailedErrorCode,
                SettingsApplyFailedMessageKey);
        }

        // Runs only after Apply has returned, so a restart failure is reported after the store
        // call completed. In that case the response says the restart failed and returns no
        // settings. Exceptions from the coordinator are not caught here.
        EdgeRuntimeRestartOutcome restartOutcome = await restartCoordinator
            .RestartRuntimeAsync(cancellationToken)
            .ConfigureAwait(false);
        if (restartOutcome.Kind != EdgeRuntimeRestartOutcomeKind.Restarted)
        {
            return Error(
                request,
                RuntimeRestartFailedErrorCode,
                RuntimeRestartFailedMessageKey);
        }

        // FormatTimestamp reads the clock again after the restart, so this time can be later than
        // the one passed to Apply.
        RuntimeSettingsApplyPayloadV1 payload = new(
            1,
            FormatTimestamp(),
            restartOutcome.OverallStatus,
            settings);
        return Ok(request, payload);
    }

    private string FormatTimestamp()
    {
        // The "O" format on a UTC DateTime gives the round-trip ISO 8601 form with seven
        // fractional digits and a trailing Z.
        return timeProvider.GetUtcNow().UtcDateTime.ToString(
            "O",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    private static ControlResponseEnvelope Ok<TPayload>(
        ControlRequestEnvelope request,
        TPayload payload)
    {
        return new ControlResponseEnvelope(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            true,
            JsonSerializer.SerializeToElement(payload, PayloadOptions),
            null);
    }

    private static ControlResponseEnvelope Error(
        ControlRequestEnvelope request,
        string code,
        string messageKey)
    {
        return new ControlResponseEnvelope(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            false,
            null,
            new ControlError(code, messageKey, CreateCorrelationId()));
    }

    private static string CreateCorrelationId()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// These exception types pass through the filters above instead of becoming error responses.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
    }
}
