/*
 * Service management commands: install, start, stop or uninstall the Windows service.
 */
namespace Prirelix.Edge.Service.Hosting
{
    internal enum WindowsServiceManagementCommand
    {
        Install,
        Start,
        Stop,
        Uninstall,
    }
}
