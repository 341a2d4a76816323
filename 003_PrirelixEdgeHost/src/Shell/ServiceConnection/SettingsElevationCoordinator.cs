using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Host.Shell.ServiceConnection;

/// <summary>
/// Cancelled, failed apply and failed restart are told apart so each can be reported differently.
/// </summary>
internal enum SettingsElevationFailure
{
    Cancelled,
    ApplyFailed,
    RestartFailed
}

internal interface IEdgeSettingsApplyCoordinator
{
    /// <summary>
    /// The token is required here, unlike the settings client, so every caller must decide on
    /// cancellation.
    /// </summary>
    Task<RuntimeSettingsApplyPayloadV1> ApplyAsync(
        RuntimeSettingsApplyRequestV1 request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Raised by the elevated apply; the message stays fixed and the failure tells the caller what to
/// report.
/// </summary>
internal sealed class SettingsElevationException : Exception
{
    public SettingsElevationException(SettingsElevationFailure failure)
        : base("edge.host.settingsElevationFailed")
    {
        Failure = failure;
    }

    internal SettingsElevationFailure Failure { get; }
}
