namespace Prirelix.Edge.Host.Shell.ServiceConnection;

/// <summary>
/// Carries why a round trip to the local service failed, so callers can retry connection failures
/// while the message text stays fixed.
/// </summary>
internal sealed class EdgeServiceConnectionException : Exception
{
    public EdgeServiceConnectionException(
        EdgeServiceConnectionFailure failure, Exception? innerException = null, string? serviceErrorCode = null)
        : base("edge.host.serviceConnectionFailed", innerException)
    {
        Failure = failure;
        ServiceErrorCode = serviceErrorCode;
    }

    internal EdgeServiceConnectionFailure Failure { get; }

    /// <summary>
    /// The service's error code (for example RUNTIME_RESTART_FAILED) when Failure is
    /// ServiceRejected; null otherwise.
    /// </summary>
    internal string? ServiceErrorCode { get; }
}
