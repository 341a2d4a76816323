namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Stable diagnostic codes carried as exception messages by the update services, in the
/// <c>edge.update.*</c> family used throughout the update code.
/// </summary>
internal static class UpdateServiceDiagnosticCodes
{
    internal const string JournalFailure = "edge.update.journalFailure";
}
