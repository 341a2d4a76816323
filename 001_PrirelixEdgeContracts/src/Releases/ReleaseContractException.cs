/*
 * Defines the exception thrown when a release contract fails; it carries a reason code and a fixed
 * message.
 */
namespace Prirelix.Edge.Contracts.Releases;

public sealed class ReleaseContractException : Exception
{
    internal ReleaseContractException(ReleaseContractFailureReason reason)
        : base("edge.release.contractFailure")
    {
        Reason = reason;
    }

    public ReleaseContractFailureReason Reason { get; }
}
