namespace Prirelix.Edge.Service.ControlPipe
{
    /// <summary>
    /// Categories of control-pipe failure, passed to IControlPipeEventSink.Failed together with the
    /// lifecycle action and a terminal flag.
    /// </summary>
    internal enum ControlPipeFailureCategory
    {
        SecurityBoundaryUnavailable,
        SecurityIdentityUnavailable,
        ListenerUnavailable,
        AcceptFailed,
        ConnectionFailed,
    }
}
