/*
 * Reads the binary storage migration entries for the executable at the given path.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal interface IMigrationInfoReader
    {
        IReadOnlyList<BinaryStorageMigrationInfo> Read(string executablePath);
    }
}
