/*
 * Returns the current runtime status as a snapshot, without async work.
 */
namespace Prirelix.Edge.Service.ControlPipe.StatusEvents
{
    internal interface IEdgeRuntimeStatusProvider
    {
        EdgeRuntimeStatusSnapshot GetSnapshot();
    }
}
