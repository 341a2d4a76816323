/*
 * Tells whether the initial release source is a single file or a directory.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum InitialReleaseSourceKind
    {
        File,
        Directory,
    }
}
