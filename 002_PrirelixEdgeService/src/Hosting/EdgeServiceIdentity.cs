using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Name and per-service SID of the EDGE Service. Windows derives the per-service SID from the
/// service name alone: S-1-5-80 followed by the SHA-1 of the upper-cased UTF-16LE name, read as
/// five little-endian 32-bit sub-authorities. It is present in the service token because the
/// service is installed with an unrestricted service SID type.
/// </summary>
internal static class EdgeServiceIdentity
{
    internal const string ServiceName = "Prirelix.Edge.Service";

    internal static SecurityIdentifier ServiceSid { get; } = new(CreateServiceSidString(ServiceName));

    internal static string CreateServiceSidString(string serviceName)
    {
        var hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
        var sid = new StringBuilder("S-1-5-80");
        for (var offset = 0; offset < hash.Length; offset += sizeof(uint))
        {
            sid.Append('-').Append(
                BinaryPrimitives.ReadUInt32LittleEndian(hash.AsSpan(offset)).ToString(CultureInfo.InvariantCulture));
        }

        return sid.ToString();
    }
}
