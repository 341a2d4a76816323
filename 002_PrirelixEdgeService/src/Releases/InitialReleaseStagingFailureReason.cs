/*
 * Reasons initial release staging fails: missing inputs, an unknown component, an unexpected URI,
 * an absent artifact, or a digest mismatch.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum InitialReleaseStagingFailureReason
    {
        ManifestNotFound,
        ModuleSetNotFound,
        UnknownComponent,
        UnexpectedArtifactUri,
        ArtifactNotFound,
        ArtifactDigestMismatch,
    }
}
