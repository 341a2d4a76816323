/*
 * Carries one module's new health status with its exit code, which may be null.
 */
namespace Prirelix.Edge.Service.Supervision.Health;

internal sealed record ModuleHealthTransition(
    string ModuleId,
    ModuleHealthStatus Status,
    uint? ExitCode);
