/*
 * Loads optional per-component versions from component-versions.json in the install directory. A
 * missing file gives every component the fallback version. A present file must have schema version
 * 1, all three required properties, no unknown properties, and only token keys and values;
 * otherwise loading throws rather than falling back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Service.Releases;

internal sealed class InitialReleaseComponentVersions
{
    private const int CurrentSchemaVersion = 1;
    private readonly IReadOnlyDictionary<string, string> components;

    private InitialReleaseComponentVersions(string releaseVersion, IReadOnlyDictionary<string, string> components)
    {
        ReleaseVersion = releaseVersion;
        this.components = components;
    }

    internal string ReleaseVersion { get; }

    /// <summary>
    /// An unlisted component falls back to the release version, so Get never fails.
    /// </summary>
    internal string Get(string component) =>
        components.TryGetValue(component, out var version) ? version : ReleaseVersion;

    /// <summary>
    /// Unlike Get, reports false for a component the file does not list.
    /// </summary>
    internal bool TryGet(string component, out string version) =>
        components.TryGetValue(component, out version!);

    internal static InitialReleaseComponentVersions Load(string installDirectory, string fallbackVersion)
    {
        var path = Path.Combine(installDirectory, "component-versions.json");
        if (!File.Exists(path))
            return new(fallbackVersion, new Dictionary<string, string>());

        // Malformed JSON and missing or unknown properties fail inside the deserializer with its
        // own exception. Only a literal JSON null reaches the InvalidDataException here.
        var document = JsonSerializer.Deserialize<ComponentVersionsDocument>(
                           File.ReadAllBytes(path),
                           JsonSerializerOptions.Strict)
                       ?? throw new InvalidDataException("edge.release.componentVersionsInvalid");
        if (document.SchemaVersion != CurrentSchemaVersion
            || !IsToken(document.ReleaseVersion)
            || document.Components is null
            || document.Components.Any(pair => !IsToken(pair.Key) || !IsToken(pair.Value)))
            throw new InvalidDataException("edge.release.componentVersionsInvalid");

        // Copied into an ordinal dictionary, so component lookups are case-sensitive.
        return new(document.ReleaseVersion, new Dictionary<string, string>(document.Components, StringComparer.Ordinal));
    }

    /// <summary>
    /// A token is 1 to 128 characters with no whitespace or control characters: "1.4.0" passes,
    /// "1.4 rc" fails.
    /// </summary>
    private static bool IsToken(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 128
        && value.All(character => !char.IsWhiteSpace(character) && !char.IsControl(character));

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record ComponentVersionsDocument(
        [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
        [property: JsonPropertyName("release_version"), JsonRequired] string ReleaseVersion,
        [property: JsonPropertyName("components"), JsonRequired] IReadOnlyDictionary<string, string> Components);
}
