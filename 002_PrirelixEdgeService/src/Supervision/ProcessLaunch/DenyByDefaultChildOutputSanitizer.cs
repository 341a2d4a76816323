/*
 * Rejects every line of child output with the unclassified-output reason, whatever the line
 * contains, so nothing passes through.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Strict default output gate.
/// </summary>
internal sealed class DenyByDefaultChildOutputSanitizer: IChildOutputSanitizer
{
    public ChildOutputSanitizationResult Classify(string line) =>
        ChildOutputSanitizationResult.Deny(
            ChildOutputDenialReason.UnclassifiedChildOutput);
}
