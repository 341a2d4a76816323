namespace Prirelix.Edge.Contracts.Releases;

/// <summary>Stable strings for the portable Windows v1 health, shutdown, and restart vocabulary.</summary>
public static class WindowsModulePoliciesV1
{
    /// <summary>The only working-directory kind exposed by v1.</summary>
    public const string DataRootWorkingDirectory = "data-root";

    /// <summary>The only readiness health kind exposed by v1.</summary>
    public const string HttpHealth = "http";

    /// <summary>The minimal startup-success health kind exposed by v1.</summary>
    public const string ProcessHealth = "process";

    /// <summary>The only shutdown strategy exposed by v1.</summary>
    public const string ProcessSignalShutdown = "process-signal";

    /// <summary>The only restart policy exposed by v1.</summary>
    public const string OnFailureRestart = "on-failure";
}
