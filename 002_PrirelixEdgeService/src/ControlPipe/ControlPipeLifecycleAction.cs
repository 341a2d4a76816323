/*
 * Names the control-pipe step that failed when IControlPipeEventSink.Failed is called.
 */
namespace Prirelix.Edge.Service.ControlPipe
{
    internal enum ControlPipeLifecycleAction
    {
        ListenerCreate,
        ListenerListen,
        ConnectionHandle,
    }
}
