/*
 * Handles the Administrator-level update operations on the control pipe. A staged-release apply
 * request has its payload parsed and is then handed to the update coordinator. Rollback and repair
 * get a policy-blocked error without touching the coordinator. Every other operation goes to the
 * fallback dispatcher unchanged. A JSON or unsupported-type deserialisation error, a null payload
 * and an invalid release id all produce the same invalid-request envelope. Coordinator failures
 * collapse into a conflict code or a generic failure code, and success returns a timestamped
 * payload carrying the coordinator's resulting state.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Updates;

namespace Prirelix.Edge.Service.ControlPipe;

/// <summary>
/// Runtime request handler for named-pipe peers already authorised with Administrator capability.
/// Only the staged-release apply operation is composed here. Rollback and declarative repair are
/// rejected with a policy-blocked error.
/// </summary>
internal sealed class AdministrativeUpdateControlRequestDispatcher : IControlRequestDispatcher
{
    /// <summary>
    /// Each failure path returns one of these code and message-key pairs together in a
    /// ControlError, so a caller can branch on the code and localise through the key.
    /// </summary>
    private const string InvalidRequestErrorCode = "INVALID_REQUEST";
    private const string InvalidRequestMessageKey = "edge.control.invalidRequest";
    private const string UpdateConflictErrorCode = "UPDATE_CONFLICT";
    private const string UpdateConflictMessageKey = "edge.update.conflict";
    private const string UpdateFailedErrorCode = "UPDATE_FAILED";
    private const string UpdateFailedMessageKey = "edge.update.failed";
    private const string OperationPolicyBlockedErrorCode = "OPERATION_POLICY_BLOCKED";
    private const string OperationPolicyBlockedMessageKey = "edge.update.operationPolicyBlocked";

    /// <summary>
    /// The same strict preset governs both parsing the request payload and serialising the response
    /// payload.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = JsonSerializerOptions.Strict;

    private readonly IProductionUpdateCoordinator coordinator;
    private readonly ReleaseCompatibilityTarget compatibilityTarget;
    private readonly string maintenanceExecutablePath;
    private readonly IControlRequestDispatcher fallback;
    private readonly TimeProvider timeProvider;

    internal AdministrativeUpdateControlRequestDispatcher(
        IProductionUpdateCoordinator coordinator,
        ReleaseCompatibilityTarget compatibilityTarget,
        string maintenanceExecutablePath,
        IControlRequestDispatcher fallback,
        TimeProvider? timeProvider = null)
    {
        this.coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        this.compatibilityTarget = compatibilityTarget ?? throw new ArgumentNullException(nameof(compatibilityTarget));
        ArgumentException.ThrowIfNullOrWhiteSpace(maintenanceExecutablePath);
        // The path is made absolute once, at construction. A relative value resolves against the
        // working directory at that moment, and every apply request passes the same absolute
        // string.
        this.maintenanceExecutablePath = Path.GetFullPath(maintenanceExecutablePath);
        this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        // With no provider given, the system clock is used. Injecting one fixes the generated_at
        // value.
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ValueTask<ControlResponseEnvelope> DispatchAsync(
        ControlRequestEnvelope request,
        ControlPipeClientCapability capability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The switch matches exact strings only, so a differently cased operation name falls
        // through to the fallback. The capability argument is not checked here and only flows on
        // to the fallback.
        return request.Operation switch
        {
            "runtime.release.apply-staged" => ApplyStagedAsync(request, cancellationToken),

            // A release rollback can remove the .NET files currently executing the daemon.
            // Reusing ordinary update coordination for that case is unsafe.
            "runtime.release.rollback" or "runtime.repair" =>
            ValueTask.FromResult(Error(request, OperationPolicyBlockedErrorCode, OperationPolicyBlockedMessageKey)),

            _ => fallback.DispatchAsync(request, capability, cancellationToken),
        };
    }

    private async ValueTask<ControlResponseEnvelope> ApplyStagedAsync(
        ControlRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        // The payload stays null if deserialisation meets a JSON null literal, which is why it is
        // checked again after the try block.
        RuntimeReleaseApplyStagedRequestV1? payload;
        try
        {
            // An unknown property, a missing release_id or malformed JSON raises JsonException.
            // All of these are reported as INVALID_REQUEST rather than escaping to the pipe host.
            payload = JsonSerializer.Deserialize<RuntimeReleaseApplyStagedRequestV1>(
                request.Payload,
                PayloadOptions);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return Error(request, InvalidRequestErrorCode, InvalidRequestMessageKey);
        }

        // A payload such as {"release_id":"x"} parses successfully but must still pass the
        // release-id rule before the coordinator is called.
        if (payload == null || !ReleaseDirectoryName.IsValidReleaseId(payload.ReleaseId))
        {
            return Error(request, InvalidRequestErrorCode, InvalidRequestMessageKey);
        }

        // SignalR request payloads are not signed in this repository. Apply therefore keeps the
        // staged activation path, which trusts the release through its staging proof, and raises
        // no database-state objection of its own, so a valid staged release passes preflight.
        var outcome = await coordinator.ApplyStagedAsync(new ApplyStagedReleaseRequest(
            CreateOperationId(),
            payload.ReleaseId,
            compatibilityTarget,
            maintenanceExecutablePath,
            0L,
            DatabaseStateSupportsUpdate: true), cancellationToken).ConfigureAwait(false);

        // Only Conflict gets its own code. Every other failure reason maps to UPDATE_FAILED, so
        // callers see just two failure codes from this operation.
        if (!outcome.Succeeded)
        {
            return outcome.FailureReason == ProductionUpdateFailureReason.Conflict
                ? Error(request, UpdateConflictErrorCode, UpdateConflictMessageKey)
                : Error(request, UpdateFailedErrorCode, UpdateFailedMessageKey);
        }

        // The inner payload's schema version is fixed at 1, separate from the envelope's protocol
        // version. update_state is the enum member name produced by ToString.
        return Ok(request, new RuntimeReleaseApplyStagedPayloadV1(
            1,
            FormatTimestamp(),
            outcome.State.ToString()));
    }

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, so each operation id is "op_" plus 32
    /// characters, 35 in all, and is new for every apply call.
    /// </summary>
    private static string CreateOperationId() =>
        "op_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// The round-trip "O" format of a UTC DateTime ends in "Z", and the invariant culture keeps the
    /// output independent of the host locale.
    /// </summary>
    private string FormatTimestamp() =>
        timeProvider.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Success envelope: the request id is echoed so the caller can pair the response with its
    /// request, the flag is true, and the error is null.
    /// </summary>
    private static ControlResponseEnvelope Ok<TPayload>(ControlRequestEnvelope request, TPayload payload) =>
        new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            true,
            JsonSerializer.SerializeToElement(payload, PayloadOptions),
            null);

    /// <summary>
    /// Failure envelope: the payload is a default JsonElement, and the error carries the code, the
    /// key and a new correlation id.
    /// </summary>
    private static ControlResponseEnvelope Error(ControlRequestEnvelope request, string code, string messageKey) =>
        new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            false,
            default,
            new ControlError(code, messageKey, CreateCorrelationId()));

    /// <summary>
    /// The correlation id is 16 random bytes rendered as 32 lowercase hex characters. It is
    /// generated per error and is unrelated to the request id.
    /// </summary>
    private static string CreateCorrelationId()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Disallow makes any property other than release_id a JsonException. JsonRequired makes a
    /// missing release_id fail the same way.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record RuntimeReleaseApplyStagedRequestV1(
        [property: JsonPropertyName("release_id"), JsonRequired] string ReleaseId);

    /// <summary>
    /// Snake-case property names fix the wire shape of the success payload returned for
    /// apply-staged.
    /// </summary>
    private sealed record RuntimeReleaseApplyStagedPayloadV1(
        [property: JsonPropertyName("schema_version")] int SchemaVersion,
        [property: JsonPropertyName("generated_at")] string GeneratedAt,
        [property: JsonPropertyName("update_state")] string UpdateState);
}
