namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Holds every listed payload file open with read sharing only, so none can be written, replaced
/// or deleted while storages are inspected or the bundle is committed. Each file must still have
/// its recorded hash once it is held.
/// </summary>
internal sealed class InstalledPayloadReadLease : IDisposable
{
    private readonly List<FileStream> streams = [];

    /// <param name="directory">The release directory the relative paths start from.</param>
    /// <param name="files">Relative '/'-separated path to lowercase SHA-256.</param>
    internal InstalledPayloadReadLease(string directory, IReadOnlyDictionary<string, string> files)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(files);
        try
        {
            foreach (var (relative, sha256) in files)
            {
                var stream = new FileStream(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)),
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                streams.Add(stream);
                // The hash is taken through the held handle, so it is the content that stays locked.
                if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant() != sha256)
                {
                    throw new InvalidDataException("edge.update.localArtifactDrift");
                }
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Safe to call more than once.
    /// </summary>
    public void Dispose()
    {
        foreach (var stream in streams)
        {
            stream.Dispose();
        }

        streams.Clear();
    }
}
