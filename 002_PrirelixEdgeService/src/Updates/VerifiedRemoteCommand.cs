namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// An update command whose signature and scope RemoteUpdateClient has checked. Every member is a
/// scalar, so two commands are equal exactly when all their values are, which lets a saved command
/// be compared with one verified again from its frame.
/// </summary>
internal sealed record VerifiedRemoteCommand(
    string CommandId,
    string DeploymentId,
    string NodeDeviceId,
    string PreviousReleaseId,
    string TargetReleaseId,
    string ReleaseVersion,
    string SourceCommit,
    string ArtifactId,
    long ArtifactSizeBytes,
    string ArtifactSHA256,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter)
{
    /// <summary>
    /// The apply window starts at NotBefore and ends just before NotAfter.
    /// </summary>
    internal bool CanApply(DateTimeOffset now) => now >= NotBefore && now < NotAfter;
}
