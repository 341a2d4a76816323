/*
 * Immutable health reading for a module process in one of three states. Only Exited carries an
 * exit code, which may still be null when it could not be read; Running and Indeterminate always
 * carry null.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal readonly record struct ModuleProcessHealthSnapshot
{
    internal ModuleProcessHealthState State { get; }
    internal uint? ExitCode { get; }

    private ModuleProcessHealthSnapshot(ModuleProcessHealthState state, uint? exitCode)
    {
        State = state;
        ExitCode = exitCode;
    }

    internal static ModuleProcessHealthSnapshot Running() => new(ModuleProcessHealthState.Running, null);
    internal static ModuleProcessHealthSnapshot Exited(uint? exitCode) => new(ModuleProcessHealthState.Exited, exitCode);
    internal static ModuleProcessHealthSnapshot Indeterminate() => new(ModuleProcessHealthState.Indeterminate, null);
}
