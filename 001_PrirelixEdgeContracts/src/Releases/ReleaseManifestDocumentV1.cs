/*
 * Keeps a parsed manifest with its raw UTF-8 JSON; each RawUtf8Json read returns a fresh copy,
 * leaving stored bytes unchanged.
 */
namespace Prirelix.Edge.Contracts.Releases;

public sealed class ReleaseManifestDocumentV1
{
    private readonly byte[] rawUtf8Json;

    internal ReleaseManifestDocumentV1(byte[] rawUtf8Json, ReleaseManifestV1 manifest)
    {
        this.rawUtf8Json = rawUtf8Json;
        Manifest = manifest;
    }

    public ReleaseManifestV1 Manifest { get; }

    public ReadOnlyMemory<byte> RawUtf8Json => rawUtf8Json.ToArray();
}
