/*
 * Converts control envelopes to and from UTF-8 JSON. It validates the envelope with
 * ControlEnvelopeValidator after each serialize and deserialize step and enforces the same 1 MiB
 * limit as the frame codec. Library JSON errors are turned into ControlProtocolException reasons:
 * InvalidEnvelope when writing and MalformedJson when reading. Response reads also require the
 * response's RequestId to match the caller's expected ID.
 */
using System.Text.Json;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Serializes control envelopes with strict JSON properties and names.
/// </summary>
public static class ControlJsonSerializer
{
    private const int MaximumPayloadBytes = 1048576;

    /// <summary>
    /// Uses the library's strict preset, which keeps parsing tied to the declared members and
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = JsonSerializerOptions.Strict;

    /// <summary>Serializes a request and validates its semantic envelope shape.</summary>
    public static byte[] SerializeRequest(ControlRequestEnvelope request)
    {
        ControlEnvelopeValidator.Validate(request);
        return Serialize(request);
    }

    /// <summary>Deserializes a request and rejects unknown or malformed members.</summary>
    public static ControlRequestEnvelope DeserializeRequest(ReadOnlySpan<byte> utf8Json)
    {
        var request = Deserialize<ControlRequestEnvelope>(utf8Json);
        // Validation runs after parsing, so a payload that is valid JSON but breaks envelope rules
        // is still rejected.
        ControlEnvelopeValidator.Validate(request);
        return request;
    }

    /// <summary>Serializes a response and validates its semantic envelope shape.</summary>
    public static byte[] SerializeResponse(ControlResponseEnvelope response)
    {
        ControlEnvelopeValidator.Validate(response);
        return Serialize(response);
    }

    /// <summary>Deserializes a response and verifies the expected correlation identifier.</summary>
    public static ControlResponseEnvelope DeserializeResponse(
        ReadOnlySpan<byte> utf8Json,
        string expectedRequestId)
    {
        // The caller's ID is checked before parsing, so a bad argument raises ArgumentException
        // rather than a protocol failure.
        if (!ControlEnvelopeValidator.IsSafeIdentifier(expectedRequestId))
            throw new ArgumentException("Expected request ID is invalid.", nameof(expectedRequestId));

        var response = Deserialize<ControlResponseEnvelope>(utf8Json);
        ControlEnvelopeValidator.Validate(response);
        // The comparison is ordinal, so "Req1" and "req1" count as a mismatch.
        if (!string.Equals(response.RequestId, expectedRequestId, StringComparison.Ordinal))
            throw new ControlProtocolException(ControlProtocolFailureReason.CorrelationMismatch);
        return response;
    }

    private static byte[] Serialize<T>(T envelope)
    {
        try
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(envelope, Options);
            // The size check sits inside the try, but ControlProtocolException is neither of the
            // two caught types, so FrameTooLarge passes through unchanged.
            ValidatePayloadSize(payload.Length);
            return payload;
        }
        catch (JsonException)
        {
            throw new ControlProtocolException(ControlProtocolFailureReason.InvalidEnvelope);
        }
        catch (NotSupportedException)
        {
            throw new ControlProtocolException(ControlProtocolFailureReason.InvalidEnvelope);
        }
    }

    private static T Deserialize<T>(ReadOnlySpan<byte> utf8Json)
        where T : class
    {
        // The size is checked before parsing, so an empty span fails as InvalidFrameLength before
        // it reaches the JSON reader.
        ValidatePayloadSize(utf8Json.Length);
        // A payload that starts with a UTF-8 byte order mark is rejected, so only bare UTF-8 JSON
        // is accepted.
        if (HasUtf8Bom(utf8Json))
            throw new ControlProtocolException(ControlProtocolFailureReason.MalformedJson);

        try
        {
            var envelope = JsonSerializer.Deserialize<T>(utf8Json, Options);
            // The JSON literal null parses successfully into a null object, so it is reported as
            // InvalidEnvelope rather than MalformedJson.
            if (envelope is null)
                throw new ControlProtocolException(ControlProtocolFailureReason.InvalidEnvelope);
            return envelope;
        }
        catch (JsonException)
        {
            throw new ControlProtocolException(ControlProtocolFailureReason.MalformedJson);
        }
        catch (NotSupportedException)
        {
            throw new ControlProtocolException(ControlProtocolFailureReason.MalformedJson);
        }
    }

    private static void ValidatePayloadSize(int payloadSize)
    {
        // Uses the same 1 to 1048576 range as the codec, so the serializer enforces the limit even
        // when it is called without framing.
        if (payloadSize <= 0)
            throw new ControlProtocolException(ControlProtocolFailureReason.InvalidFrameLength);
        if (payloadSize > MaximumPayloadBytes)
            throw new ControlProtocolException(ControlProtocolFailureReason.FrameTooLarge);
    }

    private static bool HasUtf8Bom(ReadOnlySpan<byte> payload)
    {
        // EF BB BF is the UTF-8 encoding of the byte order mark.
        return payload.Length >= 3 &&
               payload[0] == 0xEF &&
               payload[1] == 0xBB &&
               payload[2] == 0xBF;
    }
}
