using System.IO.Pipes;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Host.Shell.ServiceConnection;

/// <summary>
/// WebView2 진단 직렬화를 기다리지 않고 Host 진단 창구로 한 건씩 전달한다.
/// <remarks><para>
/// WHY: v1 판정이 WebView 스레드를 블로킹하지 않고 잠시 실행 중인 IPC 서버에 안전하게 닿게 한다.
/// RESPONSIBILITY: 프로토콜 해석·승격·저장은 Control Service 현재 책임이다.
/// INVARIANTS: fire-and-forget 실패는 정책 판정에 영향 없이 무시한다.
/// </para></remarks>
/// </summary>
internal sealed class NamedPipeFrontendDiagnosticsClient : IFrontendDiagnosticsClient
{
    private readonly string pipeName;

    private static readonly JsonSerializerOptions PayloadOptions = JsonSerializerOptions.Strict;

    internal NamedPipeFrontendDiagnosticsClient() : this(ControlProtocolV1.PipeName) { }

    internal NamedPipeFrontendDiagnosticsClient(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        this.pipeName = pipeName;
    }

    public void Submit(string envelope)
    {
        // Empty or over 8192-character envelopes are dropped silently rather than sent.
        if (string.IsNullOrWhiteSpace(envelope) || envelope.Length > 8192)
        {
            return;
        }

        // The task is discarded on purpose so the WebView thread never waits; SubmitAsync catches
        // its own exceptions, so none goes unobserved.
        _ = SubmitAsync(envelope);
    }

    private async Task SubmitAsync(string envelope)
    {
        try
        {
            using var connection = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // One 3-second budget covers connect, write and response read together.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await connection.ConnectAsync(cancellation.Token).ConfigureAwait(false);
            string requestId = "edgehost-" + Guid.NewGuid().ToString("N");
            var request = new ControlRequestEnvelope(
                ControlProtocolV1.SchemaVersion,
                requestId,
                ControlOperations.RuntimeDiagnosticsFrontend,
                JsonSerializer.SerializeToElement(
                    new FrontendDiagnosticsIngressPayloadV1(1, envelope),
                    PayloadOptions));
            await ControlFrameCodec.WriteRequestAsync(connection, request, cancellation.Token).ConfigureAwait(false);
            // The response is read only to finish the exchange with the matching request id; its
            // content is ignored.
            _ = await ControlFrameCodec.ReadResponseAsync(connection, requestId, cancellation.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Service 불가·경합·응답 실패는 무시하고 Host 동작은 유지한다.
            return;
        }
    }

    /// <summary>
    /// These types are rethrown because the process state cannot be trusted after them; every other
    /// failure is swallowed.
    /// </summary>
    private static bool IsFatal(Exception exception) => exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
