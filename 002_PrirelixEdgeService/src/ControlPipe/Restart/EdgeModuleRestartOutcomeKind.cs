/*
 * Possible results of restarting a single module. Restarted is first, so it is the default value.
 */
namespace Prirelix.Edge.Service.ControlPipe.Restart
{
    internal enum EdgeModuleRestartOutcomeKind
    {
        Restarted,
        ModuleNotFound,
        RestartFailed,
        Conflict,
        NotComposed,
    }
}
