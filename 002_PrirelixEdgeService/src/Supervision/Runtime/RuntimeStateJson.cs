/*
 * Converts runtime snapshots to and from a fixed JSON shape. The shape is an object with
 * schema_version, generated_at, clean_shutdown and a modules array of id/state objects. Serialize
 * writes the fields in a fixed order. Deserialize is strict: it rejects comments, trailing commas,
 * nesting deeper than 8, unknown or repeated property names, JSON nulls, a wrong schema version,
 * duplicate or empty module ids, and unknown state names. Every rejection, and any non-fatal error
 * while writing or reading, surfaces as a RuntimeStateStoreException with reason MalformedJson.
 */
using System.Globalization;
using System.Text.Json;

namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Builds and strictly parses UTF-8 <c>edge/runtime/state.json</c> envelopes.
/// </summary>
internal static class RuntimeStateJson
{
    internal static byte[] Serialize(RuntimeStateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        try
        {
            using MemoryStream stream = new();
            using Utf8JsonWriter writer = new(stream);
            writer.WriteStartObject();
            writer.WriteNumber("schema_version", snapshot.SchemaVersion);
            // Written as a round-trip "O" string of the UTC time, so it ends in Z and parses back
            // with a zero offset under RoundtripKind.
            writer.WriteString(
                "generated_at",
                snapshot.GeneratedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteBoolean("clean_shutdown", snapshot.CleanShutdown);
            writer.WriteStartArray("modules");
            foreach (RuntimeStateModuleEntry module in snapshot.Modules)
            {
                writer.WriteStartObject();
                writer.WriteString("id", module.ModuleId);
                // The enum name is written here and read back case-sensitively. An undefined value
                // would be written as a number, which the reader rejects.
                writer.WriteString("state", module.State.ToString());
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.Flush();
            return stream.ToArray();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new RuntimeStateStoreException(
                RuntimeStateStoreFailureReason.MalformedJson,
                exception);
        }
    }

    internal static RuntimeStateSnapshot Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.IsEmpty)
        {
            throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
        }

        JsonDocument document;
        try
        {
            // The span is copied because the document keeps a reference to its input buffer after
            // Parse returns.
            document = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8,
            });
        }
        catch (JsonException exception)
        {
            throw new RuntimeStateStoreException(
                RuntimeStateStoreFailureReason.MalformedJson,
                exception);
        }

        using (document)
        {
            try
            {
                return ParseRoot(document.RootElement);
            }
            catch (RuntimeStateStoreException)
            {
                throw;
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                throw new RuntimeStateStoreException(
                    RuntimeStateStoreFailureReason.MalformedJson,
                    exception);
            }
        }
    }

    private static RuntimeStateSnapshot ParseRoot(JsonElement root)
    {
        // The known-name check rejects extra fields. RequireProperty below then rejects fields
        // that are missing or explicitly null.
        RequireObjectWithKnownProperties(root, "schema_version", "generated_at", "clean_shutdown", "modules");
        int schemaVersion = RequireProperty(root, "schema_version").GetInt32();
        if (schemaVersion != RuntimeStateSnapshot.CurrentSchemaVersion)
        {
            throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
        }

        string? generatedAtText = RequireProperty(root, "generated_at").GetString();
        if (generatedAtText is null ||
            !DateTimeOffset.TryParse(
                generatedAtText,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset generatedAt))
        {
            throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
        }

        bool cleanShutdown = RequireProperty(root, "clean_shutdown").GetBoolean();
        JsonElement modulesElement = RequireProperty(root, "modules");
        if (modulesElement.ValueKind != JsonValueKind.Array)
        {
            throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
        }

        HashSet<string> moduleIds = new(StringComparer.Ordinal);
        List<RuntimeStateModuleEntry> modules = [];
        foreach (JsonElement moduleElement in modulesElement.EnumerateArray())
        {
            RequireObjectWithKnownProperties(moduleElement, "id", "state");
            string? moduleId = RequireProperty(moduleElement, "id").GetString();
            if (string.IsNullOrEmpty(moduleId) || !moduleIds.Add(moduleId))
            {
                throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
            }

            string? stateName = RequireProperty(moduleElement, "state").GetString();
            // Enum.TryParse also accepts numeric strings such as "7", so IsDefined is needed to
            // reject numbers with no named member.
            if (stateName is null ||
                !Enum.TryParse(stateName, ignoreCase: false, out ModuleRuntimeState state) ||
                !Enum.IsDefined(state))
            {
                throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
            }

            modules.Add(new RuntimeStateModuleEntry(moduleId, state));
        }

        return new RuntimeStateSnapshot(schemaVersion, generatedAt, cleanShutdown, modules);
    }

    private static JsonElement RequireProperty(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement element) ||
            element.ValueKind == JsonValueKind.Null)
        {
            throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
        }

        return element;
    }

    private static void RequireObjectWithKnownProperties(
        JsonElement element,
        params ReadOnlySpan<string> knownNames)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
        }

        // The parser options here do not reject repeated names, so each name is counted
        // explicitly. A duplicate fails even if it is a known name.
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
            }

            bool known = false;
            foreach (string knownName in knownNames)
            {
                if (string.Equals(knownName, property.Name, StringComparison.Ordinal))
                {
                    known = true;
                    break;
                }
            }

            if (!known)
            {
                throw new RuntimeStateStoreException(RuntimeStateStoreFailureReason.MalformedJson);
            }
        }
    }

    /// <summary>
    /// These exception types are never wrapped into store exceptions and propagate as they are.
    /// </summary>
    private static bool IsFatal(Exception exception)
        => exception is OutOfMemoryException or StackOverflowException or
            AccessViolationException;
}
