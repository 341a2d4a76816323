/*
 * Immutable outcome of classifying one output line. Allow carries the sanitized payload and no
 * reason, and Deny carries a reason and no payload, so callers check IsAllowed before reading
 * either member.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal readonly struct ChildOutputSanitizationResult
{
    private ChildOutputSanitizationResult(bool isAllowed, string? sanitizedPayload, ChildOutputDenialReason? denialReason)
    {
        IsAllowed = isAllowed;
        SanitizedPayload = sanitizedPayload;
        DenialReason = denialReason;
    }

    internal bool IsAllowed { get; }
    internal string? SanitizedPayload { get; }
    internal ChildOutputDenialReason? DenialReason { get; }

    internal static ChildOutputSanitizationResult Allow(string sanitizedPayload) => new(true, sanitizedPayload, null);

    internal static ChildOutputSanitizationResult Deny(ChildOutputDenialReason reason) => new(false, null, reason);
}
