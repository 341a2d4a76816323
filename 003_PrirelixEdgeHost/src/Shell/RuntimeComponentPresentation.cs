/*
 * Describes one row of the component list and sorts its state code into healthy, loading or
 * failed, ignoring case.
 */
namespace Prirelix.Edge.Host.Shell;

public sealed record RuntimeComponentPresentation(
    string ModuleId,
    string Name,
    string StateCode,
    string State,
    string Version,
    IReadOnlyList<string> LogMessages)
{
    /// <summary>
    /// Uses the name as the module id and the state as both code and display text, with no logs.
    /// </summary>
    public RuntimeComponentPresentation(string name, string state, string version)
        : this(name, name, state, state, version, Array.Empty<string>())
    {
    }

    public bool IsHealthy => StateCode.Equals("healthy", StringComparison.OrdinalIgnoreCase) ||
        StateCode.Equals("connected", StringComparison.OrdinalIgnoreCase) ||
        StateCode.Equals("running", StringComparison.OrdinalIgnoreCase) ||
        StateCode.Equals("active", StringComparison.OrdinalIgnoreCase);

    public bool IsLoading => StateCode.Equals("starting", StringComparison.OrdinalIgnoreCase) ||
        StateCode.Equals("connecting", StringComparison.OrdinalIgnoreCase) ||
        StateCode.Equals("unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Failed covers every other code, including an empty one and codes such as "Degraded" or
    /// "Failed".
    /// </summary>
    public bool IsFailed => !IsHealthy && !IsLoading;
}
