/*
 * Reasons an artifact archive extraction is refused or fails. They cover the input and staging
 * checks, limits on entry count, size and compression ratio, the rules for entry paths and reparse
 * points, and the size check after extraction.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ArtifactArchiveExtractionFailureReason
    {
        UnsupportedMediaType,
        InvalidArchivePath,
        ArchiveNotFound,
        InvalidStagingDirectory,
        StagingDirectoryNotEmpty,
        InvalidArchive,
        EntryCountExceeded,
        EntrySizeExceeded,
        TotalSizeExceeded,
        CompressionRatioExceeded,
        InvalidEntryPath,
        DuplicateEntryPath,
        FileDirectoryCollision,
        ReparsePointEntry,
        PathEscapesStaging,
        ReparsePointDestination,
        ExtractedSizeMismatch,
        ExtractionFailure,
    }
}
