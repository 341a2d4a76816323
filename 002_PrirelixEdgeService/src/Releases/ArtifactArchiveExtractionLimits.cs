/*
 * Holds caps for extracting an archive (entry count, uncompressed bytes per entry and in total,
 * and compression ratio) plus a fixed production preset of 1 GiB per entry and 8 GiB in total.
 */
namespace Prirelix.Edge.Service.Releases;

internal sealed record ArtifactArchiveExtractionLimits(
    int MaximumEntryCount,
    long MaximumEntryUncompressedBytes,
    long MaximumTotalUncompressedBytes,
    int MaximumCompressionRatio)
{
    internal static ArtifactArchiveExtractionLimits Production { get; } = new(
        MaximumEntryCount: 20_000,
        MaximumEntryUncompressedBytes: 1L * 1024 * 1024 * 1024,
        MaximumTotalUncompressedBytes: 8L * 1024 * 1024 * 1024,
        MaximumCompressionRatio: 500);

    /// <summary>
    /// Rejects any limit of zero or below, naming the record type rather than the offending field.
    /// </summary>
    internal void Validate()
    {
        if (MaximumEntryCount <= 0
            || MaximumEntryUncompressedBytes <= 0
            || MaximumTotalUncompressedBytes <= 0
            || MaximumCompressionRatio <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ArtifactArchiveExtractionLimits));
        }
    }
}
