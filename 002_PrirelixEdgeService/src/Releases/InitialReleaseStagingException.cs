/*
 * Exception whose message is a fixed key; callers tell staging failures apart only through Reason.
 */
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Releases;

internal sealed class InitialReleaseStagingException : Exception
{
    public InitialReleaseStagingException(InitialReleaseStagingFailureReason reason)
        : base("edge.release.initialStagingFailed")
    {
        Reason = reason;
    }

    internal InitialReleaseStagingFailureReason Reason { get; }
}
