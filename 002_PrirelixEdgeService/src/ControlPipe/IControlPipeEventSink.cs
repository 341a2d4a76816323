/*
 * Receives control-pipe lifecycle notifications: listener created, now listening, or failed with
 * its action, category and terminal flag.
 */
namespace Prirelix.Edge.Service.ControlPipe
{
    internal interface IControlPipeEventSink
    {
        void Created();

        void Listening();

        void Failed(ControlPipeLifecycleAction action, ControlPipeFailureCategory category, bool terminal);
    }
}
