/*
 * Builds a Windows Unicode environment block from name-value pairs and keeps it in unmanaged
 * memory for process creation. Create validates the pairs, sorts them by name ignoring case, lays
 * them out as name=value strings each ending in NUL plus a final NUL, and copies that buffer into
 * memory from AllocHGlobal. The managed copy is kept so that Dispose, or the finalizer, can zero
 * both copies before the unmanaged one is freed. Pointer throws once the block is disposed.
 * Disposal runs at most once, because the pointer is swapped to zero atomically.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Owns the UTF-16 CreateProcessW environment block. The caller must pass CREATE_UNICODE_ENVIRONMENT.
/// </summary>
internal sealed class WindowsEnvironmentBlock: IDisposable
{
    /// <summary>
    /// A shared buffer of zeros, copied over unmanaged memory in steps of up to 4096 bytes.
    /// </summary>
    private static readonly byte[] ZeroChunk = new byte[4096];

    private readonly char[] managedBuffer;
    private nint pointer;

    private WindowsEnvironmentBlock(char[] managedBuffer, nint pointer)
    {
        this.managedBuffer = managedBuffer;
        this.pointer = pointer;
        ByteLength = checked(managedBuffer.Length * sizeof(char));
    }

    ~WindowsEnvironmentBlock()
    {
        try
        {
            DisposeCore();
        }
        catch
        {
            // Unobserved finalizer exceptions would terminate the service host process.
        }
    }

    internal nint Pointer
    {
        get
        {
            // CompareExchange with equal values acts as an atomic read, so a dispose on another
            // thread is seen.
            var captured = Interlocked.CompareExchange(ref pointer, IntPtr.Zero, IntPtr.Zero);
            ObjectDisposedException.ThrowIf(captured == IntPtr.Zero, this);
            return captured;
        }
    }

    internal int ByteLength { get; }

    internal static WindowsEnvironmentBlock Create(
        IEnumerable<KeyValuePair<string, string>> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        var entries = ValidateAndSort(environment);
        var managedBuffer = BuildManagedBuffer(entries);
        nint unmanagedPointer = IntPtr.Zero;
        try
        {
            unmanagedPointer = Marshal.AllocHGlobal(checked(managedBuffer.Length * sizeof(char)));
            Marshal.Copy(managedBuffer, 0, unmanagedPointer, managedBuffer.Length);
            return new WindowsEnvironmentBlock(managedBuffer, unmanagedPointer);
        }
        catch
        {
            // If allocation or copying fails, both copies are wiped and any unmanaged memory is
            // freed before the exception is rethrown.
            ClearManagedBuffer(managedBuffer);
            if (unmanagedPointer != IntPtr.Zero)
            {
                ZeroAndFree(
                    unmanagedPointer,
                    checked(managedBuffer.Length * sizeof(char)));
            }
            throw;
        }
    }

    public void Dispose()
    {
        DisposeCore();
        GC.SuppressFinalize(this);
    }

    private static List<KeyValuePair<string, string>> ValidateAndSort(
        IEnumerable<KeyValuePair<string, string>> environment)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<KeyValuePair<string, string>>();
        foreach (var pair in environment)
        {
            var name = pair.Key;
            var value = pair.Value;
            // Names must be non-empty and free of '=' and NUL, so names of the form =C: are
            // rejected as well.
            if (string.IsNullOrEmpty(name) ||
                name[0] == '=' ||
                name.AsSpan().Contains('=') ||
                name.AsSpan().Contains('\0'))
            {
                throw new ArgumentException("Environment contains an invalid name.", nameof(environment));
            }
            if (value is null || value.AsSpan().Contains('\0'))
            {
                throw new ArgumentException("Environment contains an invalid value.", nameof(environment));
            }
            if (!names.Add(name))
            {
                throw new ArgumentException(
                    "Environment contains a case-insensitive duplicate.",
                    nameof(environment));
            }

            entries.Add(new KeyValuePair<string, string>(name, value));
        }

        // Entries are sorted by name ignoring case, as Windows expects of an environment block.
        // For example, TEMP, Path and windir come out as Path, TEMP, windir.
        entries.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Key, right.Key));
        return entries;
    }

    private static char[] BuildManagedBuffer(
        IReadOnlyCollection<KeyValuePair<string, string>> entries)
    {
        // An empty system environment still needs string and block terminators for Windows.
        long totalCharacters = entries.Count == 0 ? 2 : 1;
        // For {A=1, BB=22} the total is 1 + 4 + 6 = 11 characters, laid out as A=1\0BB=22\0\0.
        foreach (var pair in entries)
        {
            totalCharacters += pair.Key.Length + 1L + pair.Value.Length + 1L;
        }
        // Summing in long avoids overflow, and the total must also fit as a byte count in an int.
        if (totalCharacters > int.MaxValue / sizeof(char))
        {
            throw new ArgumentException("Environment block is too large.", nameof(entries));
        }

        var buffer = new char[(int)totalCharacters];
        var offset = 0;
        foreach (var pair in entries)
        {
            pair.Key.AsSpan().CopyTo(buffer.AsSpan(offset));
            offset += pair.Key.Length;
            buffer[offset++] = '=';
            pair.Value.AsSpan().CopyTo(buffer.AsSpan(offset));
            offset += pair.Value.Length;
            buffer[offset++] = '\0';
        }
        buffer[offset++] = '\0';
        // With no entries the block is two NULs, which matches the count of 2 above.
        if (entries.Count == 0)
        {
            buffer[offset++] = '\0';
        }

        return buffer;
    }

    private void DisposeCore()
    {
        // Exchange lets only one caller, Dispose or the finalizer, obtain the pointer and free it.
        var captured = Interlocked.Exchange(ref pointer, IntPtr.Zero);
        if (captured == IntPtr.Zero)
        {
            return;
        }

        ClearManagedBuffer(managedBuffer);
        ZeroAndFree(captured, ByteLength);
    }

    private static void ClearManagedBuffer(char[] buffer)
    {
        // CryptographicOperations.ZeroMemory is not removed by the optimizer, unlike a plain
        // clearing loop.
        CryptographicOperations.ZeroMemory(
            MemoryMarshal.AsBytes(buffer.AsSpan()));
    }

    private static void ZeroAndFree(nint address, int byteLength)
    {
        try
        {
            // For example, 10000 bytes are zeroed in chunks of 4096, 4096 and 1808.
            for (var offset = 0; offset < byteLength;)
            {
                var chunk = Math.Min(ZeroChunk.Length, byteLength - offset);
                Marshal.Copy(ZeroChunk, 0, IntPtr.Add(address, offset), chunk);
                offset += chunk;
            }
        }
        finally
        {
            // The memory is freed even if zeroing throws.
            Marshal.FreeHGlobal(address);
        }
    }
}
