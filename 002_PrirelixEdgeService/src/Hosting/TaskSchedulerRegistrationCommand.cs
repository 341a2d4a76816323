/*
 * Chooses whether the host task is installed in Task Scheduler or removed from it.
 */
namespace Prirelix.Edge.Service.Hosting
{
    internal enum TaskSchedulerRegistrationCommand
    {
        InstallHostTask,
        UninstallHostTask,
    }
}
