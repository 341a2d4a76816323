namespace Prirelix.Edge.Service.ControlPipe.Diagnostics;

/// <summary>
/// Internal result shape of one diagnostics collection attempt. <see cref="Collected"/>
/// reports the bundle identity plus aggregate manifest facts; a write failure or a
/// not-composed collector is a status, never an unhandled boundary fault; the
/// bundle content is not part of this result.
/// </summary>
internal sealed record EdgeRuntimeDiagnosticsCollectOutcome(
    EdgeRuntimeDiagnosticsCollectOutcomeKind Kind,
    string BundleId,
    string FileName,
    int ModuleCount,
    int HealthyModuleCount,
    IReadOnlyList<string> IncludedSections)
{
    /// <summary>
    /// Section list and counts come from the same snapshot that produced the written manifest.
    /// </summary>
    internal static EdgeRuntimeDiagnosticsCollectOutcome Collected(
        string bundleId,
        string fileName,
        int moduleCount,
        int healthyModuleCount,
        IReadOnlyList<string> includedSections)
        => new(
            EdgeRuntimeDiagnosticsCollectOutcomeKind.Collected,
            bundleId,
            fileName,
            moduleCount,
            healthyModuleCount,
            includedSections);

    /// <summary>
    /// Failure carries empty identity, zero counts and no sections, so callers cannot mistake it
    /// for a partial bundle.
    /// </summary>
    internal static EdgeRuntimeDiagnosticsCollectOutcome WriteFailed()
        => new(
            EdgeRuntimeDiagnosticsCollectOutcomeKind.WriteFailed,
            string.Empty,
            string.Empty,
            0,
            0,
            Array.Empty<string>());

    /// <summary>
    /// Same empty shape as a write failure; only the kind tells a not-composed collector apart.
    /// </summary>
    internal static EdgeRuntimeDiagnosticsCollectOutcome NotComposed()
        => new(
            EdgeRuntimeDiagnosticsCollectOutcomeKind.NotComposed,
            string.Empty,
            string.Empty,
            0,
            0,
            Array.Empty<string>());
}
