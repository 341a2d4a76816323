/*
 * Turns the assembly-level AssemblyMetadata attributes of a component into a BuildMetadata record
 * and rejects any value that is not in the exact expected format. Read collects the five known
 * keys into an ordinal dictionary and fails if a key repeats. ReadRequired then pulls out each
 * key. The commit hash and the timestamp are checked for their exact shape, and the runtime
 * description is taken from the current process. Every failure is built by InvalidMetadata as an
 * InvalidOperationException that names the assembly and the key.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Prirelix.Edge.Contracts.Runtime;

/// <summary>
/// Build metadata emitted from MSBuild into a deployable assembly metadata attribute.
/// </summary>
public sealed record BuildMetadata(
    string Product,
    string Component,
    string ComponentVersion,
    string SourceCommit,
    DateTimeOffset BuildTimestamp,
    string Runtime);

/// <summary>
/// Reads strict build metadata from the deployed component assembly.
/// </summary>
public static class BuildMetadataReader
{
    private const string ProductKey = "product";
    private const string ComponentKey = "component";
    private const string ComponentVersionKey = "component_version";
    private const string SourceCommitKey = "source_commit";
    private const string BuildTimestampKey = "build_timestamp";

    /// <summary>
    /// Only attributes with these keys are collected, so other metadata attributes on the assembly
    /// are ignored and can never trigger the duplicate error.
    /// </summary>
    private static readonly HashSet<string> RequiredKeys =
    [
        ProductKey,
        ComponentKey,
        ComponentVersionKey,
        SourceCommitKey,
        BuildTimestampKey
    ];

    /// <summary>
    /// Reads and validates exact release metadata from the given component assembly.
    /// </summary>
    public static BuildMetadata Read(Assembly componentAssembly)
    {
        ArgumentNullException.ThrowIfNull(componentAssembly);

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var attribute in componentAssembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (!RequiredKeys.Contains(attribute.Key))
            {
                continue;
            }

            // TryAdd fails when the key is already present, so two attributes with the same key
            // throw instead of letting one silently win.
            if (!values.TryAdd(attribute.Key, attribute.Value))
            {
                throw InvalidMetadata(componentAssembly, attribute.Key, "is declared more than once");
            }
        }

        var product = ReadRequired(values, componentAssembly, ProductKey);
        var component = ReadRequired(values, componentAssembly, ComponentKey);
        var componentVersion = ReadRequired(values, componentAssembly, ComponentVersionKey);
        var sourceCommit = ReadRequired(values, componentAssembly, SourceCommitKey);
        var buildTimestampText = ReadRequired(values, componentAssembly, BuildTimestampKey);
        // The commit must be exactly 40 characters, each 0-9 or a-f; an abbreviated hash or one
        // with uppercase letters is rejected.
        if (sourceCommit.Length != 40 || sourceCommit.Any(static character => !IsLowerHex(character)))
        {
            throw InvalidMetadata(componentAssembly, SourceCommitKey, "must be a full lowercase Git SHA");
        }

        // The format demands exactly seven fractional digits and a literal trailing Z, so a value
        // with fewer fractional digits or a +00:00 suffix fails, and a match yields an offset of
        // zero.
        if (!DateTimeOffset.TryParseExact(
            buildTimestampText,
            "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var buildTimestamp))
        {
            throw InvalidMetadata(componentAssembly, BuildTimestampKey, "must be a canonical ISO-8601 UTC round-trip timestamp");
        }

        // Runtime comes from the running process rather than from an attribute, so it describes
        // where the code runs, not where it was built.
        var runtime = RuntimeInformation.FrameworkDescription.Trim();
        if (runtime.Length == 0)
        {
            throw InvalidMetadata(componentAssembly, "runtime", "is unavailable");
        }

        return new(product, component, componentVersion, sourceCommit, buildTimestamp, runtime);
    }

    private static string ReadRequired(
        IReadOnlyDictionary<string, string> values,
        Assembly componentAssembly,
        string key)
    {
        // Whitespace-only values count as missing, the same as an absent key.
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            throw InvalidMetadata(componentAssembly, key, "is missing or blank");
        }

        return value;
    }

    private static bool IsLowerHex(char character) =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f';

    private static InvalidOperationException InvalidMetadata(
        Assembly componentAssembly,
        string key,
        string reason) =>
        new($"Assembly '{componentAssembly.GetName().Name}' build metadata '{key}' {reason}.");
}
