/*
 * Reports whether the service process security boundary is ready.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal interface IServiceProcessSecurityBoundary
    {
        bool IsReady();
    }
}
