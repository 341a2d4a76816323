namespace Prirelix.Edge.Contracts.Releases;

/// <summary>
/// Exact metadata for the frozen v1 schema snapshot used to enforce additive JSON-schema compatibility.
/// </summary>
public static class ReleaseSchemaCompatibilitySnapshotV1
{
    /// <summary>The supported release contract major version.</summary>
    public const int SchemaVersion = 1;

    /// <summary>The permanent canonical release schema identifier.</summary>
    public const string SchemaId =
        "https://schemas.contracts.example/platformcontracts/release/v1.schema.json";

    /// <summary>The current-version schema snapshot file name, independent of its repository location.</summary>
    public const string FileName = "release-v1.snapshot.json";

    /// <summary>The SHA-256 digest of the file after UTF-8 BOM removal and CRLF/CR normalization to LF.</summary>
    public const string CanonicalLfUtf8Sha256 =
        "39d8f229ef6e70b796b71c7bdca7fab78f68025bca6796ba1c2c7435458be9a4";
}
