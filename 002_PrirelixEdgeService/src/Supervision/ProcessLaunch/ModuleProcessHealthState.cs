/*
 * Module process health. Running is first, so it is the default value.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum ModuleProcessHealthState
    {
        Running,
        Exited,
        Indeterminate,
    }
}
