namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Represents a control protocol failure without carrying sensitive payload text.
/// </summary>
public sealed class ControlProtocolException : Exception
{
    /// <summary>
    /// Internal so only this library raises protocol failures; the fixed message keeps payload text
    /// out of logs.
    /// </summary>
    internal ControlProtocolException(ControlProtocolFailureReason reason)
        : base("edge.control.protocolFailure")
    {
        Reason = reason;
    }

    /// <summary>Gets the stable protocol failure reason.</summary>
    public ControlProtocolFailureReason Reason { get; }
}
