/*
 * Overall runtime health levels. Unknown is first, so it is the default value.
 */
namespace Prirelix.Edge.Service.ControlPipe.StatusEvents
{
    internal enum EdgeRuntimeOverallStatus
    {
        Unknown,
        Healthy,
        Degraded,
        Starting,
        Failed,
    }
}
