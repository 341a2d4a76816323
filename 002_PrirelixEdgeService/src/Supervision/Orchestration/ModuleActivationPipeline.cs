/*
 * Turns a module id into a managed process in two steps: a launch delegate creates a suspended
 * process, then the activator converts it. One constructor binds the delegate to a launcher's
 * LaunchSuspended method, and the other accepts any delegate.
 */
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Supervision.Orchestration;

internal sealed class ModuleActivationPipeline : IModuleActivationPipeline
{
    private readonly Func<string, SuspendedModuleProcess> launchSuspended;
    private readonly ModuleProcessActivator activator;

    internal ModuleActivationPipeline(
        ModuleProcessLauncher launcher,
        ModuleProcessActivator activator)
        : this(
            (launcher ?? throw new ArgumentNullException(nameof(launcher))).LaunchSuspended,
            activator)
    {
    }

    internal ModuleActivationPipeline(
        Func<string, SuspendedModuleProcess> launchSuspended,
        ModuleProcessActivator activator)
    {
        this.launchSuspended = launchSuspended
            ?? throw new ArgumentNullException(nameof(launchSuspended));
        this.activator = activator ?? throw new ArgumentNullException(nameof(activator));
    }

    public ManagedModuleProcess Activate(string moduleId)
    {
        ArgumentNullException.ThrowIfNull(moduleId);
        // The suspended lease is disposed when Activate returns or throws, after the activator has
        // used it. If launching throws, the activator is not called.
        using var suspended = launchSuspended(moduleId);
        return activator.Activate(suspended);
    }
}
