namespace Prirelix.Edge.Service.Updates;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prirelix.Edge.Service.Hosting;

/// <summary>
/// The node's side of the remote update server. The server address and the public key that signs
/// commands are files beside the remote scope in the state directory. Every message is one JSON
/// POST to the server's control address carrying this node's scope; a command frame is the command
/// JSON with its ECDSA (SHA-256, DER) signature over those exact bytes.
/// </summary>
internal sealed class RemoteUpdateClient
{
    private static readonly HttpClient Http = new();
    private readonly MachineDataPaths paths;
    private readonly RemoteUpdateScope scope;

    internal RemoteUpdateClient(MachineDataPaths paths, RemoteUpdateScope scope)
    {
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    /// <summary>
    /// One line: the absolute http(s) address of the remote update server.
    /// </summary>
    internal static string ServerAddressPath(MachineDataPaths paths) => Path.Combine(paths.StateDirectory, "remote-update-server.txt");

    /// <summary>
    /// The PEM public key (SubjectPublicKeyInfo) that command signatures must verify against.
    /// </summary>
    internal static string TrustedKeyPath(MachineDataPaths paths) => Path.Combine(paths.StateDirectory, "remote-update-signing-key.pem");

    /// <summary>
    /// Checks the signature, then the command's shape and scope. Before bootstrap has started a
    /// command whose apply window has closed is refused too; afterwards the replaced service must
    /// still be able to finish it. Any failure throws InvalidDataException.
    /// </summary>
    internal async Task<VerifiedRemoteCommand> VerifyAsync(byte[] frame, CancellationToken cancellationToken, bool bootstrapStarted)
    {
        ArgumentNullException.ThrowIfNull(frame);
        using var key = ECDsa.Create();
        key.ImportFromPem(await File.ReadAllTextAsync(TrustedKeyPath(paths), cancellationToken).ConfigureAwait(false));
        VerifiedRemoteCommand? command;
        try
        {
            var signed = JsonSerializer.Deserialize<SignedCommandFrame>(frame, JsonSerializerOptions.Strict)
                ?? throw new InvalidDataException("edge.update.remoteFrameInvalid");
            if (!key.VerifyData(signed.Command, signed.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new InvalidDataException("edge.update.remoteSignatureInvalid");
            }

            command = JsonSerializer.Deserialize<VerifiedRemoteCommand>(signed.Command, JsonSerializerOptions.Strict);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("edge.update.remoteFrameInvalid", exception);
        }

        // The command id names the work directory and the operation, so it must be a plain GUID.
        if (command is null || !Guid.TryParseExact(command.CommandId, "D", out _))
        {
            throw new InvalidDataException("edge.update.remoteFrameInvalid");
        }

        if (command.DeploymentId != scope.DeploymentId || command.NodeDeviceId != scope.NodeDeviceId)
        {
            throw new InvalidDataException("edge.update.remoteScopeMismatch");
        }

        if (!bootstrapStarted && DateTimeOffset.UtcNow >= command.NotAfter)
        {
            throw new InvalidDataException("edge.update.windowExpired");
        }

        return command;
    }

    /// <summary>
    /// Posts { deploymentId, nodeDeviceId, message } to the server's control address and returns
    /// the response with its content unread; a refused message throws HttpRequestException.
    /// </summary>
    internal async Task<HttpResponseMessage> ControlAsync(object message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        var server = new Uri((await File.ReadAllTextAsync(ServerAddressPath(paths), cancellationToken).ConfigureAwait(false)).Trim(), UriKind.Absolute);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, "control"))
        {
            Content = new StringContent(JsonSerializer.Serialize(new { deploymentId = scope.DeploymentId, nodeDeviceId = scope.NodeDeviceId, message }),
                Encoding.UTF8, "application/json"),
        };
        var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new HttpRequestException("edge.update.remoteServerRefused", null, response.StatusCode);
        }

        return response;
    }

    private sealed record SignedCommandFrame(byte[] Command, byte[] Signature);
}
