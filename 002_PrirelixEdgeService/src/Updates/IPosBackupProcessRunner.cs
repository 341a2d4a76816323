namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Thin seam over the single place that launches the installed version's
/// <c>PosCore</c>. Lets tests substitute a fake runner with scripted process
/// output instead of launching a real executable.
/// </summary>
internal interface IPosBackupProcessRunner
{
    /// <summary>
    /// Launches the installed version's <c>PosCore</c>, invokes its maintenance
    /// backup, waits up to <see cref="PosBackupRequest.Timeout"/>, and captures
    /// the reported artifact path from standard output.
    /// </summary>
    /// <param name="request">The bounded, versioned request to run.</param>
    PosBackupProcessOutput Run(PosBackupRequest request);
}
