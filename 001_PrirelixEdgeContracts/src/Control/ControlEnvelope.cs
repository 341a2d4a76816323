/*
 * Defines the JSON shapes of control requests and responses and checks them after deserialization.
 * ControlEnvelopeValidator enforces the schema version, identifier character sets, payload kind
 * and the pairing of ok with payload or error. It throws ControlProtocolException carrying a
 * reason code on the first rule that fails. Both Validate overloads check the schema version
 * before anything else.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Disallow makes deserialization fail on any JSON property not declared here, so a misspelled
/// field is an error and is not silently ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ControlRequestEnvelope(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("payload")] JsonElement Payload);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ControlResponseEnvelope(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("payload")] JsonElement? Payload,
    [property: JsonPropertyName("error")] ControlError? Error);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ControlError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message_key")] string MessageKey,
    [property: JsonPropertyName("correlation_id")] string CorrelationId);

internal static class ControlEnvelopeValidator
{
    internal static void Validate(ControlRequestEnvelope request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The schema check runs first, so an envelope with a wrong version reports
        // UnsupportedSchemaVersion even when its other fields are also bad.
        ValidateSchema(request.SchemaVersion);
        // A payload missing from the JSON leaves a default JsonElement whose ValueKind is
        // Undefined, so it fails here just as an array or string payload would.
        if (!IsSafeIdentifier(request.RequestId) || request.Payload.ValueKind != JsonValueKind.Object)
        {
            throw Failure(ControlProtocolFailureReason.InvalidEnvelope);
        }
        if (!ControlOperations.IsDefined(request.Operation))
        {
            throw Failure(ControlProtocolFailureReason.UnsupportedOperation);
        }
    }

    internal static void Validate(ControlResponseEnvelope response)
    {
        ArgumentNullException.ThrowIfNull(response);
        ValidateSchema(response.SchemaVersion);
        if (!IsSafeIdentifier(response.RequestId))
        {
            throw Failure(ControlProtocolFailureReason.InvalidEnvelope);
        }
        // Success and failure exclude each other: ok=true needs an object payload and no error,
        // while ok=false needs no payload and an error whose fields pass their own checks.
        if (response.Ok)
        {
            if (response.Payload is not { ValueKind: JsonValueKind.Object } || response.Error is not null)
            {
                throw Failure(ControlProtocolFailureReason.InvalidEnvelope);
            }
            return;
        }
        if (response.Payload is not null || response.Error is null)
        {
            throw Failure(ControlProtocolFailureReason.InvalidEnvelope);
        }
        Validate(response.Error);
    }

    /// <summary>
    /// Accepts 1 to MaximumIdentifierLength ASCII characters. The first must be a letter or digit;
    /// later ones may also be '-', '.', ':' or '_'. "req-01:a" passes, while "-req" and "req 1"
    /// fail.
    /// </summary>
    internal static bool IsSafeIdentifier(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > ControlProtocolV1.MaximumIdentifierLength)
        {
            return false;
        }
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            var valid =
                IsAsciiLetterOrDigit(character) ||
                (index > 0 && character is '-' or '.' or ':' or '_');
            if (!valid)
            {
                return false;
            }
        }
        return true;
    }

    private static void Validate(ControlError error)
    {
        if (!IsSafeErrorCode(error.Code) ||
            !IsSafeMessageKey(error.MessageKey) ||
            !IsSafeIdentifier(error.CorrelationId))
        {
            throw Failure(ControlProtocolFailureReason.InvalidEnvelope);
        }
    }

    private static void ValidateSchema(int schemaVersion)
    {
        if (schemaVersion != ControlProtocolV1.SchemaVersion)
        {
            throw Failure(ControlProtocolFailureReason.UnsupportedSchemaVersion);
        }
    }

    /// <summary>
    /// Error codes start with A-Z and continue with A-Z, 0-9 or '_'. "E_TIMEOUT2" passes and
    /// "e_timeout" fails; dots and colons are not allowed.
    /// </summary>
    private static bool IsSafeErrorCode(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > ControlProtocolV1.MaximumErrorCodeLength ||
            value[0] is not (>= 'A' and <= 'Z'))
        {
            return false;
        }
        for (var index = 1; index < value.Length; index++)
        {
            var character = value[index];
            if (character is not (>= 'A' and <= 'Z' or >= '0' and <= '9' or '_'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Message keys start with a letter or digit and may then use '-', '.' and '_' but not ':';
    /// "errors.not-found" passes.
    /// </summary>
    private static bool IsSafeMessageKey(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > ControlProtocolV1.MaximumMessageKeyLength ||
            !IsAsciiLetterOrDigit(value[0]))
        {
            return false;
        }
        for (var index = 1; index < value.Length; index++)
        {
            var character = value[index];
            var valid =
                IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_';
            if (!valid)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The ranges are spelled out so that non-ASCII letters and digits, which char.IsLetterOrDigit
    /// would accept, are rejected.
    /// </summary>
    private static bool IsAsciiLetterOrDigit(char value) =>
        value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    private static ControlProtocolException Failure(
        ControlProtocolFailureReason reason) => new(reason);
}
