/*
 * Downloads a release artifact into a folder for each operation under a downloads root, and
 * returns the file path only after its size and SHA-256 match the artifact's declared values.
 * GetOrDownloadAsync checks the ids, digest and size, and keeps both paths inside the store. It
 * reuses a target that already verifies; otherwise it streams the content source into a uniquely
 * named temporary file while hashing, then commits it with a move. Any target found with the wrong
 * size or digest is deleted along the way. Errors map to ArtifactDownloadException reasons, and
 * cancellation passes through.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Releases;

internal sealed class ArtifactDownloadCache
{
    private const int BufferSize = 81920;
    private readonly string downloadsDirectory;

    internal ArtifactDownloadCache(string downloadsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadsDirectory);
        if (!Path.IsPathFullyQualified(downloadsDirectory))
        {
            throw new ArgumentException(
                "The downloads directory must be fully qualified.",
                nameof(downloadsDirectory));
        }

        // Normalized once here; ResolveWithinStore compares every resolved path against this
        // value.
        this.downloadsDirectory = Path.GetFullPath(downloadsDirectory);
    }

    internal async Task<string> GetOrDownloadAsync(
        string operationId,
        ReleaseArtifactV1 artifact,
        IArtifactContentSource contentSource,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(contentSource);

        if (!LocalOperationId.IsValid(operationId))
        {
            throw new ArtifactDownloadException(ArtifactDownloadFailureReason.InvalidOperationId);
        }

        if (!ReleaseDirectoryName.IsValidReleaseId(artifact.ArtifactId))
        {
            throw new ArtifactDownloadException(ArtifactDownloadFailureReason.InvalidArtifactId);
        }

        // Expects 64 hex characters, which decode to 32 bytes.
        if (!TryDecodeDigest(artifact.Sha256, out byte[] expectedDigest))
        {
            throw new ArtifactDownloadException(ArtifactDownloadFailureReason.InvalidExpectedDigest);
        }

        // A size of zero is refused as well, so an empty artifact can never be stored.
        if (artifact.SizeBytes <= 0)
        {
            throw new ArtifactDownloadException(ArtifactDownloadFailureReason.InvalidExpectedSize);
        }

        string operationDirectory = ResolveWithinStore(
            Path.Combine(downloadsDirectory, operationId));
        string targetPath = ResolveWithinStore(
            Path.Combine(operationDirectory, artifact.ArtifactId));

        // As a side effect, a target with the wrong size or digest is deleted here before a fresh
        // download.
        if (TryReuseVerifiedFile(targetPath, artifact.SizeBytes, expectedDigest))
        {
            return targetPath;
        }

        try
        {
            Directory.CreateDirectory(operationDirectory);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ArtifactDownloadException(
                ArtifactDownloadFailureReason.StagingFailure,
                exception);
        }

        // The unique suffix keeps concurrent calls for the same target from writing into one
        // temporary file.
        string temporaryPath = targetPath + ".download-" + Guid.NewGuid().ToString("N");
        try
        {
            await DownloadToTemporaryFileAsync(
                contentSource,
                artifact,
                temporaryPath,
                expectedDigest,
                cancellationToken).ConfigureAwait(false);
            CommitTemporaryFile(temporaryPath, targetPath, artifact.SizeBytes, expectedDigest);
            return targetPath;
        }
        catch
        {
            TryDeleteFile(temporaryPath);
            throw;
        }
    }

    private static async Task DownloadToTemporaryFileAsync(
        IArtifactContentSource contentSource,
        ReleaseArtifactV1 artifact,
        string temporaryPath,
        byte[] expectedDigest,
        CancellationToken cancellationToken)
    {
        // The source is opened before the temporary file exists, so a transport failure leaves no
        // file behind.
        Stream source = await OpenSourceAsync(
            contentSource,
            artifact.Uri,
            cancellationToken).ConfigureAwait(false);
        await using ConfiguredAsyncDisposable sourceDisposal = source.ConfigureAwait(false);
        using FileStream destination = new(
            temporaryPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        using IncrementalHash incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[BufferSize];
        long totalRead = 0;

        int read;
        while ((read = await ReadAsync(source, buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            totalRead += read;
            // Stops as soon as the stream runs past the declared size. With a size of 100 and two
            // 60-byte reads, the total reaches 120 and the call throws before the second chunk is
            // written.
            if (totalRead > artifact.SizeBytes)
            {
                throw new ArtifactDownloadException(ArtifactDownloadFailureReason.SizeExceeded);
            }

            // The digest is built from the same bytes that are written, so the file need not be
            // read again to verify it.
            incrementalHash.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
        }

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);

        // A stream that ends early fails here, before the digest is compared.
        if (totalRead != artifact.SizeBytes)
        {
            throw new ArtifactDownloadException(ArtifactDownloadFailureReason.SizeMismatch);
        }

        byte[] actualDigest = incrementalHash.GetHashAndReset();
        // FixedTimeEquals takes the same time wherever the bytes differ, and returns false if the
        // lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(actualDigest, expectedDigest))
        {
            throw new ArtifactDownloadException(ArtifactDownloadFailureReason.DigestMismatch);
        }
    }

    private static async Task<Stream> OpenSourceAsync(
        IArtifactContentSource contentSource,
        string uri,
        CancellationToken cancellationToken)
    {
        try
        {
            // Failures from the content source become TransportFailure, while its own download
            // exceptions and cancellations keep their type.
            return await contentSource.OpenReadAsync(uri, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ArtifactDownloadException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ArtifactDownloadException(
                ArtifactDownloadFailureReason.TransportFailure,
                exception);
        }
    }

    private static async Task<int> ReadAsync(
        Stream source,
        byte[] buffer,
        CancellationToken cancellationToken)
    {
        try
        {
            return await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ArtifactDownloadException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ArtifactDownloadException(
                ArtifactDownloadFailureReason.TransportFailure,
                exception);
        }
    }

    private static void CommitTemporaryFile(
        string temporaryPath,
        string targetPath,
        long expectedSize,
        byte[] expectedDigest)
    {
        // If another call already committed a verified target, that file is kept and this copy is
        // discarded; a target that fails verification, such as a stale file whose delete failed,
        // is replaced by this verified copy.
        if (TryReuseVerifiedFile(targetPath, expectedSize, expectedDigest))
        {
            TryDeleteFile(temporaryPath);
            return;
        }

        try
        {
            // Overwrite lets this verified copy replace a target that failed verification but
            // could not be deleted.
            File.Move(temporaryPath, targetPath, overwrite: true);
        }
        catch (IOException) when (TryReuseVerifiedFile(targetPath, expectedSize, expectedDigest))
        {
            TryDeleteFile(temporaryPath);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ArtifactDownloadException(
                ArtifactDownloadFailureReason.CommitFailure,
                exception);
        }
    }

    private static bool TryReuseVerifiedFile(
        string targetPath,
        long expectedSize,
        byte[] expectedDigest)
    {
        // Checking the size first avoids hashing a file that is already known to be wrong.
        if (!File.Exists(targetPath))
        {
            return false;
        }

        FileInfo info = new(targetPath);
        if (info.Length != expectedSize)
        {
            TryDeleteFile(targetPath);
            return false;
        }

        byte[] actualDigest;
        using (FileStream stream = File.OpenRead(targetPath))
        {
            // Hashes the whole file on every reuse check, so the cost grows with artifact size.
            actualDigest = SHA256.HashData(stream);
        }

        if (!CryptographicOperations.FixedTimeEquals(actualDigest, expectedDigest))
        {
            TryDeleteFile(targetPath);
            return false;
        }

        return true;
    }

    private string ResolveWithinStore(string path)
    {
        string fullPath = Path.GetFullPath(path);
        string prefix = downloadsDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? downloadsDirectory
            : downloadsDirectory + Path.DirectorySeparatorChar;

        // The store root itself fails this test because it lacks the trailing separator, so only
        // paths strictly inside the store pass.
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArtifactDownloadException(ArtifactDownloadFailureReason.PathEscapesStore);
        }

        return fullPath;
    }

    private static bool TryDecodeDigest(string value, out byte[] digest)
    {
        digest = Array.Empty<byte>();
        // The length is checked first, so any value that decodes has exactly 32 bytes. Non-hex
        // characters raise FormatException, and both letter cases are accepted.
        if (value.Length != 64)
        {
            return false;
        }

        try
        {
            digest = Convert.FromHexString(value);
            return digest.Length == 32;
        }
        catch (FormatException)
        {
            digest = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Best-effort delete: non-fatal errors are swallowed so cleanup never hides the error being
    /// rethrown.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
    }
}

/// <summary>
/// Uses a fixed message code, with the failure detail in Reason and the cause kept as the inner
/// exception.
/// </summary>
internal sealed class ArtifactDownloadException : Exception
{
    public ArtifactDownloadException(
        ArtifactDownloadFailureReason reason,
        Exception? inner = null)
        : base("edge.release.artifactDownloadFailed", inner)
    {
        Reason = reason;
    }

    internal ArtifactDownloadFailureReason Reason { get; }
}
