using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Host.Shell.ServiceConnection;

/// <summary>
/// 보조 실행 요청 파일을 로컬 temp 전용 새 파일 생성과 사용 후 삭제로 관리한다.
/// <remarks><para>
/// WHY: UAC 프로세스 간 큰 인자 대신 짧은 파일 경로와 보안 해시만 넘기고 토큰을 인자에 노출하지 않는다.
/// RESPONSIBILITY: 원격 파일·임의 경로·서비스 artifact·로그 본문·라우팅 정책을 처리하지 않는다.
/// INVARIANTS: 고정 로컬 prefix와 파일명 규칙 밖의 경로를 거부하고 내장 계약으로 엄격 읽기·정리를 수행한다.
/// </para></remarks>
/// </summary>
internal static class ElevatedSettingsRequestFile
{
    private static readonly JsonSerializerOptions Options = JsonSerializerOptions.Strict;
    private const int MaximumRequestBytes = 128 * 1024;
    private const string FilePrefix = "settings-";

    /// <summary>
    /// 사용자 로컬 temp helper 폴더에 새 요청 파일을 만들어 설정 요청을 쓰고 경로를 반환한다.
    /// </summary>
    internal static string Write(RuntimeSettingsApplyRequestV1 request)
    {
        string directory = GetDirectory();
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, FilePrefix + Guid.CreateVersion7().ToString("N") + ".json");
        // CreateNew fails if the name exists and FileShare.None blocks other readers while
        // writing; the version 7 GUID keeps names unique.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(JsonSerializer.SerializeToUtf8Bytes(request, Options));
        stream.Flush(flushToDisk: true);
        return path;
    }

    /// <summary>
    /// 요청 파일의 SHA256을 계산한다.
    /// </summary>
    internal static string ComputeDigest(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// 로컬 helper 경로와 최대 크기를 확인한 뒤 엄격한 설정 요청을 읽고 파일을 삭제한다.
    /// </summary>
    internal static RuntimeSettingsApplyRequestV1 ReadAndDelete(string path, string expectedDigest)
    {
        string? fullPath = null;
        try
        {
            // Normalising first makes "..\" segments resolve before the prefix check, so a path
            // that leaves the elevation folder is rejected.
            string fullCandidate = Path.GetFullPath(path);
            if (!IsAllowedPath(fullCandidate))
            {
                throw new InvalidDataException("EDGE_SETTINGS_ELEVATION_PATH_INVALID");
            }
            fullPath = fullCandidate;
            var file = new FileInfo(fullCandidate);
            // Length bounds run before reading so an oversized file is never loaded; under 2 bytes
            // cannot hold a JSON object, and the cap is 131072 bytes.
            if (!file.Exists || file.Length is < 2 or > MaximumRequestBytes)
            {
                throw new InvalidDataException("EDGE_SETTINGS_ELEVATION_PAYLOAD_INVALID");
            }
            byte[] bytes = File.ReadAllBytes(fullCandidate);
            // The digest is checked against the bytes already read, so the file cannot change
            // between check and parse; FixedTimeEquals compares the 32 decoded bytes, and the
            // format is checked first so FromHexString cannot throw.
            if (!IsValidDigest(expectedDigest) || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), Convert.FromHexString(expectedDigest)))
            {
                throw new InvalidDataException("EDGE_SETTINGS_ELEVATION_DIGEST_INVALID");
            }
            return JsonSerializer.Deserialize<RuntimeSettingsApplyRequestV1>(bytes, Options) ?? throw new InvalidDataException("EDGE_SETTINGS_ELEVATION_PAYLOAD_INVALID");
        }
        finally
        {
            // Only a path that passed the check is deleted, so a rejected argument never causes
            // deletion of an arbitrary file, while an accepted file is removed on any outcome.
            if (fullPath is not null)
            {
                Delete(fullPath);
            }
        }
    }

    internal static void Delete(string path)
    {
        try
        {
            string fullPath = Path.GetFullPath(path);
            if (IsAllowedPath(fullPath))
            {
                File.Delete(fullPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // 정상 경로의 성공·실패 결과를 숨기지 않도록 보충 정리 실패는 무시한다.
        }
    }

    internal static string GetDirectory() => Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Prirelix", "elevation"));

    private static bool IsAllowedPath(string fullPath)
    {
        // The trailing separator stops a sibling folder such as "elevation2" from matching the
        // prefix.
        string directory = GetDirectory() + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(directory, StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(fullPath).StartsWith(FilePrefix, StringComparison.Ordinal)
            && fullPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exactly 64 hex characters, the length of a SHA256 hex digest; either letter case is
    /// accepted.
    /// </summary>
    private static bool IsValidDigest(string value) => value.Length == 64 && value.All(character => char.IsAsciiHexDigit(character));
}
