namespace Prirelix.Edge.Service.ControlPipe.Diagnostics;

/// <summary>
/// Bounded vocabulary of a diagnostics collection outcome.
/// </summary>
internal enum EdgeRuntimeDiagnosticsCollectOutcomeKind
{
    /// <summary>
    /// The bundle ZIP was atomically written under the diagnostics output directory.
    /// </summary>
    Collected,

    /// <summary>
    /// Writing the temp ZIP or publishing it atomically failed; a stray temp
    /// file is removed best-effort.
    /// </summary>
    WriteFailed,

    /// <summary>
    /// No collector capability is composed for local caller requests.
    /// NotComposed is kept apart from WriteFailed so callers can tell the two cases apart.
    /// </summary>
    NotComposed,
}
