using System.Security.Cryptography;
using System.Text;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// The identity a published release keeps however often it is rebuilt: its id, its creation time
/// and artifact ids derived from both.
/// </summary>
internal sealed record ReleasePublicationIdentity
{
    internal ReleasePublicationIdentity(string releaseId, DateTimeOffset createdAt)
    {
        ReleaseId = releaseId;
        CreatedAt = createdAt;
    }

    internal string ReleaseId { get; }

    internal DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// A version 7 id whose timestamp is CreatedAt and whose remaining bits come from the SHA-256
    /// of the release id and component, so the same release and component always give the same id
    /// and different components of one release never share one.
    /// </summary>
    internal string ArtifactId(string component)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);
        Span<byte> bytes = SHA256.HashData(Encoding.UTF8.GetBytes(ReleaseId + "\n" + component)).AsSpan(0, 16).ToArray();
        var milliseconds = CreatedAt.ToUnixTimeMilliseconds();
        for (var index = 0; index < 6; index++)
        {
            bytes[index] = (byte)(milliseconds >> (8 * (5 - index)));
        }

        bytes[6] = (byte)(0x70 | (bytes[6] & 0x0F));
        bytes[8] = (byte)(0x80 | (bytes[8] & 0x3F));
        return new Guid(bytes, bigEndian: true).ToString("D");
    }
}
