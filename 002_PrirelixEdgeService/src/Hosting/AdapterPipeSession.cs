/*
 * Builds the pipe identity for the Windows printers adapter: a fixed kind and pipe path plus a
 * random token. Construction goes only through the static factory, so each session gets its own
 * token.
 */
using System;
using System.Security.Cryptography;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Per-adapter-kind session: a reserved pipe name paired with a fresh
/// per-instance token.
/// </summary>
internal sealed class AdapterPipeSession
{
    private const int TokenSizeBytes = 32;

    private AdapterPipeSession(string adapterKind, string pipeName, string token)
    {
        AdapterKind = adapterKind;
        PipeName = pipeName;
        Token = token;
    }

    internal string AdapterKind { get; }

    internal string PipeName { get; }

    internal string Token { get; }

    internal static AdapterPipeSession CreateForWindowsPrinters()
    {
        string kind = "Prirelix.Edge.Adapter.Windows";
        string pipeName = "\\\\.\\pipe\\Prirelix.Edge.Adapter.Windows.main";
        string token = GenerateToken();
        return new AdapterPipeSession(kind, pipeName, token);
    }

    private static string GenerateToken()
    {
        // 32 random bytes from the cryptographic generator become a 64-character uppercase hex
        // string.
        byte[] bytes = RandomNumberGenerator.GetBytes(TokenSizeBytes);
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// The token is left out of this text.
    /// </summary>
    public override string ToString() => $"AdapterPipeSession(kind={AdapterKind}, pipe={PipeName})";
}
