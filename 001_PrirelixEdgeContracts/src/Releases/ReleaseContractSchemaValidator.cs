/*
 * Checks a parsed JSON element against one of two embedded JSON Schema resources, using the
 * 2020-12 dialect. Each schema is read from the assembly and built on first use, then reused by
 * later calls. Format keywords are enforced, and the date-time and uri formats are judged by
 * ReleaseContractValidator predicates instead of built-in rules. Any invalid result or evaluation
 * error, including a missing schema resource, surfaces as ReleaseContractException with the reason
 * the caller chose.
 */
using System.Reflection;
using System.Text.Json;
using Json.Schema;

namespace Prirelix.Edge.Contracts.Releases;

internal static class ReleaseContractSchemaValidator
{
    private const string ResourcePrefix = "Prirelix.Edge.Contracts.Schemas.";
    /// <summary>
    /// Lazy defers loading until the first validation. In its default mode one thread builds the
    /// schema, and if loading throws, the exception is cached and seen again by later calls.
    /// </summary>
    private static readonly Lazy<JsonSchema> ManifestSchema = new(() => Load("release-v1.snapshot.json"));
    private static readonly Lazy<JsonSchema> ModuleSetSchema = new(() => Load("windows-module-set-v1.schema.json"));
    private static readonly FormatRegistry ContractFormats = CreateContractFormats();

    public static void ValidateManifest(JsonElement instance) =>
        Validate(ManifestSchema, instance, ReleaseContractFailureReason.InvalidManifest);

    public static void ValidateModuleSet(JsonElement instance) =>
        Validate(ModuleSetSchema, instance, ReleaseContractFailureReason.InvalidModuleSet);

    private static void Validate(Lazy<JsonSchema> schema, JsonElement instance, ReleaseContractFailureReason reason)
    {
        try
        {
            // Flag output computes only overall validity. RequireFormatValidation makes format
            // keywords reject values instead of only annotating them.
            var results = schema.Value.Evaluate(instance, new EvaluationOptions
            {
                OutputFormat = OutputFormat.Flag,
                RequireFormatValidation = true,
                FormatRegistry = ContractFormats
            });

            if (!results.IsValid)
            {
                throw new ReleaseContractException(reason);
            }
        }
        catch (ReleaseContractException) { throw; }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ReleaseContractException(reason);
        }
    }

    private static JsonSchema Load(string fileName)
    {
        using Stream stream = typeof(ReleaseContractSchemaValidator).Assembly
            .GetManifestResourceStream(ResourcePrefix + fileName)
            ?? throw new InvalidOperationException("Embedded release contract schema is absent.");
        using JsonDocument document = JsonDocument.Parse(stream);

        // The root element is cloned because the document is disposed when this method returns;
        // each schema is given its own new registry.
        return JsonSchema.Build(document.RootElement.Clone(), new BuildOptions
        {
            Dialect = Dialect.Draft202012,
            SchemaRegistry = new SchemaRegistry()
        });
    }

    private static FormatRegistry CreateContractFormats()
    {
        var formats = new FormatRegistry();
        // Registering under the standard names changes how these two formats are judged for
        // schemas evaluated with this registry.
        formats.Register(new PredicateFormat("date-time", static element =>
            IsCanonicalDateTime(element)));
        formats.Register(new PredicateFormat("uri", static element =>
            IsAbsoluteUri(element)));
        return formats;
    }

    /// <summary>
    /// A non-string value, or any non-fatal throw from the predicate, counts as a failed format
    /// rather than an evaluation error.
    /// </summary>
    private static bool IsCanonicalDateTime(JsonElement element)
    {
        try
        {
            return element.ValueKind == JsonValueKind.String
                   && ReleaseContractValidator.IsCanonicalDateTime(element.GetString());
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return false;
        }
    }

    private static bool IsAbsoluteUri(JsonElement element)
    {
        try
        {
            return element.ValueKind == JsonValueKind.String
                   && ReleaseContractValidator.IsAbsoluteArtifactUri(element.GetString());
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return false;
        }
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException
            or OperationCanceledException;
}
