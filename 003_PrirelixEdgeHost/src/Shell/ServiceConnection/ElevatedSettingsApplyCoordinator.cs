using System.ComponentModel;
using System.Diagnostics;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Host.Shell.ServiceConnection;

/// <summary>
/// UAC 확인 후 관리자 보조 실행으로 민감 설정 저장과 서비스 재시작을 완료한다.
/// <remarks><para>
/// WHY: Host 사용자 경계를 바꾸지 않으면서 elevated 보안 해시와 managed 설정만 보조 실행에 전달한다.
/// RESPONSIBILITY: 피어 정책 변경·사용자 경계 완화·로그 본문 전달을 담당하지 않는다.
/// INVARIANTS: 취소·실패·성공 종료 코드를 구분하고 서비스 artifact 접근을 보조 실행 권한에 의존한다.
/// </para></remarks>
/// </summary>
internal sealed class ElevatedSettingsApplyCoordinator : IEdgeSettingsApplyCoordinator
{
    /// <summary>
    /// 보조 실행 인자이며 Host 시작 전 단락 평가로 처리한다.
    /// </summary>
    internal const string HelperArgument = "--apply-settings-elevated";

    /// <summary>
    /// 설정 저장·검증·재시작·실제 서비스 상태 재확인이 모두 성공했다.
    /// </summary>
    internal const int SuccessExitCode = 0;

    /// <summary>
    /// 저장은 완료됐지만 기존 서비스 상태를 복원하지 못했다.
    /// </summary>
    internal const int RestartFailedExitCode = 3;

    /// <summary>
    /// 설정 저장·검증·재시작 설정 중 실패가 발생했다.
    /// </summary>
    internal const int ApplyFailedExitCode = 4;

    private IEdgeServiceSettingsClient settingsClient;

    /// <summary>
    /// 재시작 후 설정을 다시 읽을 서비스 설정 클라이언트를 받는다.
    /// </summary>
    public ElevatedSettingsApplyCoordinator(IEdgeServiceSettingsClient settingsClient)
    {
        this.settingsClient = settingsClient;
    }

    /// <summary>
    /// 운영자 UAC 확인 후 보조 실행에 설정과 보안 해시를 좁게 전달한다.
    /// </summary>
    public async Task<RuntimeSettingsApplyPayloadV1> ApplyAsync(RuntimeSettingsApplyRequestV1 request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The request travels through a file, so the command line carries only the path and the
        // digest; the digest is taken after writing so the helper can detect a file changed in
        // between.
        string requestPath = ElevatedSettingsRequestFile.Write(request);
        string expectedDigest = ElevatedSettingsRequestFile.ComputeDigest(requestPath);
        try
        {
            string currentProcessPath = Environment.ProcessPath ?? throw new SettingsElevationException(SettingsElevationFailure.ApplyFailed);
            using var process = LaunchHelper(currentProcessPath, requestPath, expectedDigest);
            // The helper is not cancelled once launched, because it may be mid-save or
            // mid-restart; the caller's token only applies after the helper exits.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            ThrowForHelperExitCode(process.ExitCode);
            var resultingSettings = await ReadAfterRestartAsync(cancellationToken).ConfigureAwait(false);
            return new RuntimeSettingsApplyPayloadV1(1, DateTimeOffset.UtcNow.ToString("O"), "Healthy", resultingSettings);
        }
        finally
        {
            // Deletion runs on every exit path, including UAC cancel and failed launch; the helper
            // also deletes on read, so a second delete must tolerate a missing file.
            ElevatedSettingsRequestFile.Delete(requestPath);
        }
    }

    private static Process LaunchHelper(string currentProcessPath, string requestPath, string expectedDigest)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = currentProcessPath,
            Arguments = HelperArgument + " \"" + requestPath + "\" " + expectedDigest,
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        };
        try
        {
            return Process.Start(startInfo) ?? throw new SettingsElevationException(SettingsElevationFailure.ApplyFailed);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == UacCancelledErrorCode)
        {
            // Error 1223 from a runas launch means the operator declined the UAC prompt, reported
            // as Cancelled rather than ApplyFailed.
            throw new SettingsElevationException(SettingsElevationFailure.Cancelled);
        }
    }

    private static void ThrowForHelperExitCode(int helperExitCode)
    {
        // Only 0 and 3 are distinguished; 4 and any unknown or negative code map to ApplyFailed.
        _ = helperExitCode switch
        {
            SuccessExitCode => false,
            RestartFailedExitCode => throw new SettingsElevationException(SettingsElevationFailure.RestartFailed),
            _ => throw new SettingsElevationException(SettingsElevationFailure.ApplyFailed)
        };
    }

    /// <summary>
    /// The service is restarting, so connection failures are retried: 10 attempts with 500 ms waits
    /// give about 4.5 s of waiting before the last failure is rethrown.
    /// </summary>
    private async Task<RuntimeSettingsPayloadV1> ReadAfterRestartAsync(CancellationToken cancellationToken)
    {
        const int maximumAttempts = 10;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return await settingsClient.GetRuntimeSettingsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (EdgeServiceConnectionException) when (attempt < maximumAttempts - 1)
            {
                // Other exception types and cancellation are not retried and surface immediately.
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private const int UacCancelledErrorCode = 1223;
}
