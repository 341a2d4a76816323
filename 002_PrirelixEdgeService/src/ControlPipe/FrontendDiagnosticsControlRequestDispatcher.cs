/*
 * Handles the "runtime.diagnostics.frontend" control operation and passes every other operation to
 * the fallback dispatcher it wraps. The request payload is deserialized into a version 1 ingress
 * record. Its Envelope string is then parsed as a separate JSON document and checked against a
 * fixed shape: allowed top-level names, exact values, length limits and a character set for
 * identifiers. Only after all checks pass is one structured log event written, and that event
 * carries four fixed values with nothing taken from the envelope. Invalid input and a failed write
 * each become an error response with a fresh correlation id, and success returns a serialized
 * result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.ControlPipe;

internal sealed class FrontendDiagnosticsControlRequestDispatcher : IControlRequestDispatcher
{
    private static readonly JsonSerializerOptions PayloadOptions =
        JsonSerializerOptions.Strict;
    /// <summary>
    /// Limit in UTF-16 characters on the envelope string (8 * 1024 = 8192). It is checked before
    /// parsing, so longer input is never parsed.
    /// </summary>
    private const int MaximumEnvelopeLength = 8 * 1024;
    private const string InvalidEnvelopeCode = "FRONTEND_DIAGNOSTIC_INVALID";
    private const string InvalidEnvelopeKey = "edge.diagnostics.frontendInvalid";
    private const string WriteFailedCode = "FRONTEND_DIAGNOSTIC_WRITE_FAILED";
    private const string WriteFailedKey = "edge.diagnostics.frontendWriteFailed";
    private readonly StructuredLogger logger;
    /// <summary>
    /// Receives every request whose Operation is not the frontend diagnostics one, which lets
    /// dispatchers be chained.
    /// </summary>
    private readonly IControlRequestDispatcher fallback;

    internal FrontendDiagnosticsControlRequestDispatcher(
        StructuredLogger logger,
        IControlRequestDispatcher fallback)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
    }

    public ValueTask<ControlResponseEnvelope> DispatchAsync(
        ControlRequestEnvelope request,
        ControlPipeClientCapability capability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked before the operation name, so a cancelled token throws even for
        // requests that would have gone to the fallback.
        cancellationToken.ThrowIfCancellationRequested();
        if (request.Operation != "runtime.diagnostics.frontend")
        {
            return fallback.DispatchAsync(request, capability, cancellationToken);
        }

        FrontendDiagnosticsIngressPayloadV1? payload;
        try
        {
            // A JSON null payload deserializes to null instead of throwing, and the check below
            // gives it the same invalid error as malformed JSON.
            payload = JsonSerializer.Deserialize<FrontendDiagnosticsIngressPayloadV1>(
                request.Payload,
                PayloadOptions);
        }
        catch (JsonException)
        {
            return ValueTask.FromResult(Error(request, InvalidEnvelopeCode, InvalidEnvelopeKey));
        }

        // The outer schema version must be exactly 1; the inner envelope's own schemaVersion is
        // checked separately in IsValidEnvelope.
        if (payload is null
            || payload.SchemaVersion != 1
            || !IsValidEnvelope(payload.Envelope))
        {
            return ValueTask.FromResult(Error(request, InvalidEnvelopeCode, InvalidEnvelopeKey));
        }

        try
        {
            // If the write throws a StructuredLoggingException, the client gets the write-failed
            // error, so an accepted response only follows a completed write. Other exception types
            // are not caught here and leave DispatchAsync.
            logger.Write(new StructuredLogEvent(
                StructuredLogValue.SafeMetadata("INFO"),
                StructuredLogValue.SafeMetadata("frontend.diagnostic"),
                StructuredLogValue.SafeMetadata("webview.envelope"),
                StructuredLogValue.SafeMetadata("accepted")));
        }
        catch (StructuredLoggingException)
        {
            return ValueTask.FromResult(Error(
                request,
                WriteFailedCode,
                WriteFailedKey));
        }
        FrontendDiagnosticsIngressResultV1 result = new(1, true);
        ControlResponseEnvelope response = new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            true,
            JsonSerializer.SerializeToElement(result, PayloadOptions),
            null);
        return ValueTask.FromResult(response);
    }

    /// <summary>
    /// Every rejection, including malformed JSON, returns false instead of throwing, so the caller
    /// sees a single invalid result.
    /// </summary>
    private static bool IsValidEnvelope(string envelope)
    {
        if (string.IsNullOrWhiteSpace(envelope)
            || envelope.Length > MaximumEnvelopeLength)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(envelope);
            JsonElement root = document.RootElement;
            // Unknown top-level names fail the All check, and every listed name except properties
            // is then required by its own check, so a missing field also fails. The && chain stops
            // at the first failing check. message may be empty, but eventName and source need at
            // least one character.
            return root.ValueKind == JsonValueKind.Object
                && root.EnumerateObject().All(property =>
                    property.Name is "schemaVersion" or "type" or "level"
                        or "eventName" or "source" or "message" or "properties")
                && HasInt(root, "schemaVersion", 1)
                && HasString(root, "type", "diagnostic", 16)
                && HasOneOf(root, "level", ["trace", "debug", "info", "warn", "error"])
                && HasSafeToken(root, "eventName", 128)
                && HasSafeToken(root, "source", 128)
                && HasString(root, "message", null, 4096)
                && HasValidProperties(root);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A number outside the Int32 range or with a fraction is not the expected value, so it fails
    /// the check instead of throwing.
    /// </summary>
    private static bool HasInt(JsonElement root, string name, int expected)
    {
        return root.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out int actual)
            && actual == expected;
    }

    private static bool HasString(
        JsonElement root,
        string name,
        string? expected,
        int maximumLength)
    {
        // A missing property, a non-string value or text longer than maximumLength returns false.
        // When expected is null, any text within the limit passes, including an empty string.
        return root.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { } text
            && text.Length <= maximumLength
            && (expected is null
                || string.Equals(text, expected, StringComparison.Ordinal));
    }

    private static bool HasOneOf(
        JsonElement root,
        string name,
        IReadOnlyList<string> allowed)
    {
        // Comparison is ordinal, so "info" passes while "Info" or "WARN" fails.
        return root.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { } text
            && allowed.Contains(text, StringComparer.Ordinal);
    }

    private static bool HasSafeToken(
        JsonElement root,
        string name,
        int maximumLength)
    {
        // Reads the property again after HasString has confirmed it is a string. Example:
        // "ui.boot-1" passes, "ui boot" fails on the space, and "" fails the Length > 0 test.
        return HasString(root, name, null, maximumLength)
            && root.GetProperty(name).GetString() is { Length: > 0 } text
            && text.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_');
    }

    private static bool HasValidProperties(JsonElement root)
    {
        // An absent or JSON null properties member is accepted; any other value must be an object.
        if (!root.TryGetProperty("properties", out JsonElement properties))
        {
            return true;
        }
        if (properties.ValueKind is JsonValueKind.Null)
        {
            return true;
        }

        // Allows up to 32 members, each with a name of 1 to 64 characters and a string value of at
        // most 1024 characters. A number or a nested object as a value fails. The object is
        // enumerated once to count it and again for All.
        return properties.ValueKind == JsonValueKind.Object
            && properties.EnumerateObject().Count() <= 32
            && properties.EnumerateObject().All(property =>
                property.Name.Length is > 0 and <= 64
                && property.Value.ValueKind == JsonValueKind.String
                && property.Value.GetString() is { } value
                && value.Length <= 1024);
    }

    /// <summary>
    /// Every failure response echoes the request id, has no payload and gets a new correlation id,
    /// so two failures for one request id still differ.
    /// </summary>
    private static ControlResponseEnvelope Error(
        ControlRequestEnvelope request,
        string code,
        string messageKey)
    {
        return new(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            false,
            null,
            new ControlError(code, messageKey, CreateCorrelationId()));
    }

    private static string CreateCorrelationId()
    {
        // 16 random bytes become 32 hex characters, lowercased from ToHexString's uppercase
        // output.
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
