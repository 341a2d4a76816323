/*
 * Converts release manifests and Windows module sets to and from UTF-8 JSON, holding both
 * directions to the same contract. Writing validates the typed object, serializes it, then
 * re-parses the bytes through the same checks used for reading. Reading copies the bytes, parses
 * them, rejects repeated names and nulls, scans manifest numbers for canonical integers and runs
 * schema validation. Only then does it deserialize, validate the typed object and return copies
 * with read-only collections. Failures surface as ReleaseContractException, while the types
 * IsFatal lists escape unwrapped.
 */
using System.Buffers.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Releases;

/// <summary>
/// Provides the versioned System.Text.Json serializer for the Edge release contract.
/// Copied payloads remain read-only and are validated against the embedded JSON Schema
/// before any typed value is returned.
/// </summary>
public static class ReleaseContractJson
{
    /// <summary>
    /// Built once and shared by every Serialize and Deserialize call in this class.
    /// </summary>
    private static readonly JsonSerializerOptions Options = CreateOptions();

    /// <summary>
    /// Serializes the canonical property shapes.
    /// </summary>
    /// <param name="manifest">The manifest to serialize.</param>
    /// <returns>The freshly allocated UTF-8 payload.</returns>
    /// <exception cref="ReleaseContractException">The manifest is outside the contract.</exception>
    public static byte[] SerializeManifest(ReleaseManifestV1 manifest)
    {
        // Typed checks run first, so a contract violation is reported before any bytes are
        // produced.
        ReleaseContractValidator.Validate(manifest);

        // The new bytes are parsed and validated exactly as ParseVerifiedManifest would parse
        // them, and the document is disposed at once, since only a throw matters. Because null
        // members are omitted on write, an unset optional list does not trip the null rejection
        // here.
        byte[] payload = Serialize(manifest);
        using JsonDocument _ = ParseAndValidateManifest(payload);
        return payload;
    }

    /// <summary>
    /// Creates a detached immutable manifest view from a signature-verified payload.
    /// The view holds its own copy of the payload, so callers may reuse their buffer.
    /// </summary>
    /// <param name="verifiedUtf8Json">UTF-8 JSON after independent release-origin verification.</param>
    /// <returns>A detached verified document with contract-shaped immutable collections.</returns>
    /// <exception cref="ReleaseContractException">The payload is malformed or violates the contract.</exception>
    public static ReleaseManifestDocumentV1 ParseVerifiedManifest(ReadOnlySpan<byte> verifiedUtf8Json)
    {
        // A private copy keeps later changes to the caller's span from altering the bytes that are
        // validated and then stored in the returned document; empty or BOM-prefixed input fails
        // here.
        byte[] payload = CopyPayload(verifiedUtf8Json);
        using JsonDocument document = ParseAndValidateManifest(payload);
        // Deserialization reads the same bytes the structural and schema checks just accepted, and
        // the typed validator then checks rules on the object itself.
        var manifest = Deserialize<ReleaseManifestV1>(payload);
        ReleaseContractValidator.Validate(manifest);
        // The stored payload is the copy that passed every check, paired with a manifest whose
        // collections are read-only copies.
        return new ReleaseManifestDocumentV1(payload, Freeze(manifest));
    }

    /// <summary>
    /// Serializes the canonical Windows module-set payload.
    /// </summary>
    /// <param name="moduleSet">The module set to serialize.</param>
    /// <returns>The freshly allocated UTF-8 payload.</returns>
    /// <exception cref="ReleaseContractException">The module set is outside the contract.</exception>
    public static byte[] SerializeModuleSet(WindowsModuleSetV1 moduleSet)
    {
        // Same order as SerializeManifest: typed checks, serialization, then a re-parse so the
        // output passes the reading checks.
        ReleaseContractValidator.Validate(moduleSet);
        byte[] payload = Serialize(moduleSet);
        using JsonDocument _ = ParseAndValidateModuleSet(payload);
        return payload;
    }

    /// <summary>
    /// Deserializes and validates a Windows module-set payload.
    /// The returned module set owns immutable copies of all collections.
    /// </summary>
    /// <param name="utf8Json">UTF-8 JSON payload copied by this call.</param>
    /// <returns>A validated module set with contract-shaped immutable collections.</returns>
    /// <exception cref="ReleaseContractException">The payload is malformed or violates the contract.</exception>
    public static WindowsModuleSetV1 DeserializeModuleSet(ReadOnlySpan<byte> utf8Json)
    {
        // Same steps as ParseVerifiedManifest without the canonical-integer scan; only the frozen
        // object is returned, not the payload.
        byte[] payload = CopyPayload(utf8Json);
        using JsonDocument document = ParseAndValidateModuleSet(payload);
        var moduleSet = Deserialize<WindowsModuleSetV1>(payload);
        ReleaseContractValidator.Validate(moduleSet);
        return Freeze(moduleSet);
    }

    /// <summary>
    /// Returns an open document that the caller must dispose. Every exception path disposes it
    /// here, because ownership never passes out. Contract exceptions keep their own reason, such as
    /// InvalidManifest from the schema check. Other non-fatal exceptions become MalformedJson, and
    /// fatal ones are rethrown after disposal.
    /// </summary>
    private static JsonDocument ParseAndValidateManifest(byte[] payload)
    {
        JsonDocument document = ParseDocument(payload);
        try
        {
            RejectDuplicatePropertiesAndNulls(document.RootElement);
            // Scans the raw bytes, because the parsed values lose how a number was spelled: 1.0,
            // 1e0 and 01 all fail here even though each describes the value 1.
            ValidateCanonicalIntegers(payload, ReleaseContractV1.MaximumCanonicalInteger);
            ReleaseContractSchemaValidator.ValidateManifest(document.RootElement);
            return document;
        }
        catch (ReleaseContractException) { document.Dispose(); throw; }
        catch (Exception exception) when (!IsFatal(exception))
        {
            document.Dispose();
            throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
        }
        catch { document.Dispose(); throw; }
    }

    /// <summary>
    /// Same ownership and exception mapping as ParseAndValidateManifest, with the schema check
    /// reporting InvalidModuleSet.
    /// </summary>
    private static JsonDocument ParseAndValidateModuleSet(byte[] payload)
    {
        JsonDocument document = ParseDocument(payload);
        try
        {
            RejectDuplicatePropertiesAndNulls(document.RootElement);
            ReleaseContractSchemaValidator.ValidateModuleSet(document.RootElement);
            return document;
        }
        catch (ReleaseContractException) { document.Dispose(); throw; }
        catch (Exception exception) when (!IsFatal(exception))
        {
            document.Dispose();
            throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
        }
        catch { document.Dispose(); throw; }
    }

    /// <summary>
    /// Every non-fatal serializer failure, including an unsupported type, maps to MalformedJson.
    /// </summary>
    private static byte[] Serialize<T>(T value)
    {
        try { return JsonSerializer.SerializeToUtf8Bytes(value, Options); }
        catch (JsonException) { throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson); }
        catch (NotSupportedException) { throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson); }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
        }
    }

    private static T Deserialize<T>(byte[] utf8Json)
        where T : class
    {
        try
        {
            // A literal null payload deserializes to null and becomes MalformedJson; the first
            // catch lets that exception pass out unchanged.
            return JsonSerializer.Deserialize<T>(utf8Json, Options)
                ?? throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
        }
        catch (ReleaseContractException) { throw; }
        catch (JsonException) { throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson); }
        catch (NotSupportedException) { throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson); }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
        }
    }

    private static JsonDocument ParseDocument(byte[] payload)
    {
        try
        {
            // Trailing commas and comments are refused and nesting is capped at 64. The serializer
            // options and the integer scan use the same cap, so all passes agree on what input is
            // too deep.
            return JsonDocument.Parse(payload, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64
            });
        }
        catch (JsonException) { throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson); }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
        }
    }

    private static JsonSerializerOptions CreateOptions()
    {
        // Starts from the Strict preset. Nulls are left out on write because
        // RejectDuplicatePropertiesAndNulls would reject them when the Serialize methods re-parse
        // their output; the converter handles every int member.
        return new JsonSerializerOptions(JsonSerializerOptions.Strict)
        {
            AllowOutOfOrderMetadataProperties = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 64,
            Converters = { new JsonSchemaIntegerConverter() }
        };
    }

    private static byte[] CopyPayload(ReadOnlySpan<byte> payload)
    {
        // The three-byte UTF-8 byte order mark is refused rather than skipped, so input must begin
        // directly with JSON.
        if (payload.IsEmpty || HasUtf8Bom(payload))
        {
            throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
        }

        return payload.ToArray();
    }

    /// <summary>
    /// Walks the whole tree depth-first. JsonDocument keeps every occurrence of a repeated name, so
    /// each object gets its own ordinal set: {"a":1,"a":2} fails, while "a" and "A" count as
    /// distinct. A null at any level fails, including an array item or the root.
    /// </summary>
    private static void RejectDuplicatePropertiesAndNulls(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                    {
                        throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
                    }

                    RejectDuplicatePropertiesAndNulls(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                {
                    RejectDuplicatePropertiesAndNulls(item);
                }
                break;
            case JsonValueKind.Null:
                throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
        }
    }

    /// <summary>
    /// Reads every token of the payload but checks only number tokens, whose ValueSpan holds their
    /// exact bytes as written. Reader errors become MalformedJson, while a ReleaseContractException
    /// thrown inside passes out unchanged.
    /// </summary>
    private static void ValidateCanonicalIntegers(ReadOnlySpan<byte> payload, ulong maximum)
    {
        try
        {
            var reader = new Utf8JsonReader(payload, new JsonReaderOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64
            });

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.Number
                    && !IsCanonicalInteger(reader.ValueSpan, maximum))
                {
                    throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson);
                }
            }
        }
        catch (JsonException) { throw new ReleaseContractException(ReleaseContractFailureReason.MalformedJson); }
    }

    /// <summary>
    /// Accepts only a plain decimal unsigned integer that fits the maximum, with no leading zero,
    /// sign, fraction or exponent.
    /// </summary>
    private static bool IsCanonicalInteger(
        ReadOnlySpan<byte> token,
        ulong maximum)
    {
        // A first byte outside 1 to 9, or a zero followed by more bytes, leaves the single token 0
        // as the only acceptance: 0 is true, while 01, -1 and an empty token are false.
        if (token.IsEmpty
            || token[0] == (byte)'0' && token.Length != 1
            || token[0] is < (byte)'1' or > (byte)'9')
        {
            return token.Length == 1 && token[0] == (byte)'0';
        }

        // Any non-digit after the first byte fails, as in 1.5 or 1e3.
        for (int index = 1; index < token.Length; index++)
        {
            if (token[index] is < (byte)'0' or > (byte)'9')
            {
                return false;
            }
        }

        // A run of digits can still overflow ulong, and then TryParse fails. Otherwise the value
        // must not exceed the maximum: with a maximum of 100, 20 passes and 101 does not.
        return Utf8Parser.TryParse(token, out ulong value, out int consumed)
            && consumed == token.Length
            && value <= maximum;
    }

    /// <summary>
    /// Returns a copy built by a with-expression, so the deserialized lists are not exposed.
    /// Artifacts and both compatibility lists are copied into read-only wrappers, and absent
    /// optional lists stay null.
    /// </summary>
    private static ReleaseManifestV1 Freeze(ReleaseManifestV1 manifest)
    {
        return manifest with
        {
            Artifacts = Array.AsReadOnly(manifest.Artifacts.ToArray()),
            Compatibility = manifest.Compatibility with
            {
                ProtocolVersions = FreezeNullable(manifest.Compatibility.ProtocolVersions),
                RequiredCapabilities = FreezeNullable(manifest.Compatibility.RequiredCapabilities)
            }
        };
    }

    /// <summary>
    /// Each module is copied as well, with its Dependencies and Arguments frozen, so no list in the
    /// result is shared with the deserialized object.
    /// </summary>
    private static WindowsModuleSetV1 Freeze(WindowsModuleSetV1 moduleSet)
    {
        return moduleSet with
        {
            Modules = Array.AsReadOnly(moduleSet.Modules.Select(module => module with
            {
                Dependencies = FreezeRequired(module.Dependencies),
                Arguments = FreezeRequired(module.Arguments)
            }).ToArray())
        };
    }

    /// <summary>
    /// ToArray copies the list first, so the wrapper does not follow later changes to the source
    /// list.
    /// </summary>
    private static IReadOnlyList<string> FreezeRequired(IReadOnlyList<string> values) =>
        Array.AsReadOnly(values.ToArray());

    private static IReadOnlyList<string>? FreezeNullable(IReadOnlyList<string>? values) =>
        values is null ? null : FreezeRequired(values);

    private static bool HasUtf8Bom(ReadOnlySpan<byte> payload) =>
        payload.Length >= 3 && payload[0] == 0xEF && payload[1] == 0xBB && payload[2] == 0xBF;

    /// <summary>
    /// Every catch filtered by this check lets these types propagate instead of wrapping them in
    /// ReleaseContractException.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException
            or OperationCanceledException;

    private sealed class JsonSchemaIntegerConverter : JsonConverter<int>
    {
        public override int Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Only number tokens are accepted, so a quoted "5" is rejected.
            if (reader.TokenType != JsonTokenType.Number)
            {
                throw new JsonException();
            }

            // An integer spelled plainly and within range takes the fast path.
            if (reader.TryGetInt32(out int value))
            {
                return value;
            }

            // Other spellings go through decimal, so 5.0 is accepted as 5. A value such as 5.5, or
            // one outside the int range, throws, and Deserialize turns that into MalformedJson.
            decimal decimalValue = reader.GetDecimal();
            if (decimalValue != decimal.Truncate(decimalValue)
                || decimalValue < int.MinValue
                || decimalValue > int.MaxValue)
            {
                throw new JsonException();
            }

            return (int)decimalValue;
        }

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }
}
