/*
 * Fixed file names inside a release directory: the manifest and its digest file, the verification
 * proof, the module set and the component versions.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal static class ReleaseContentLayout
    {
        internal const string ManifestFileName = "release-manifest.json";
        /// <summary>
        /// The digest file name is the manifest file name with ".sha256" added.
        /// </summary>
        internal const string ManifestDigestFileName = "release-manifest.json.sha256";
        internal const string VerificationProofFileName = "release-verification.dpapi";
        internal const string ModuleSetFileName = "windows-module-set.json";
        internal const string ComponentVersionsFileName = "component-versions.json";
    }
}
