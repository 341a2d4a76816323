namespace Prirelix.Edge.Service.ControlPipe.Diagnostics
{
    internal enum EdgeRuntimeDiagnosticsCollectOutcomeKind
    {
        /// <summary>
        /// NotComposed is kept apart from WriteFailed so callers can tell the two cases apart.
        /// </summary>
        Collected,
        WriteFailed,
        NotComposed,
    }
}
