/*
 * Selects whether the bootstrap updater task is installed or removed.
 */
namespace Prirelix.Edge.Service.Hosting
{
    internal enum BootstrapUpdaterTaskRegistrationCommand
    {
        Install,
        Uninstall,
    }
}
