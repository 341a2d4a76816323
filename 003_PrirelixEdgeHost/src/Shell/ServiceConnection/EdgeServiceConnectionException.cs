namespace Prirelix.Edge.Host.Shell.ServiceConnection;

/// <summary>
/// Carries why a round trip to the local service failed, so callers can retry connection failures
/// while the message text stays fixed.
/// </summary>
internal sealed class EdgeServiceConnectionException : Exception
{
    public EdgeServiceConnectionException(EdgeServiceConnectionFailure failure, Exception? innerException = null)
        : base("edge.host.serviceConnectionFailed", innerException)
    {
        Failure = failure;
    }

    internal EdgeServiceConnectionFailure Failure { get; }
}
