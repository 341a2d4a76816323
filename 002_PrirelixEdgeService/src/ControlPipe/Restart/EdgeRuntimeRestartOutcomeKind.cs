/*
 * Results of restarting the whole runtime. Restarted is first, so an unset value reads as a
 * restart.
 */
namespace Prirelix.Edge.Service.ControlPipe.Restart
{
    internal enum EdgeRuntimeRestartOutcomeKind
    {
        Restarted,
        NotComposed,
    }
}
