namespace Prirelix.Edge.Updater;

internal enum BootstrapUpdateFailureReason
{
    InvalidOperationId,
    MissingOperation,
    InvalidPlan,
    PayloadVerificationFailed,
    RollbackVerificationFailed,
    ExecutionFailed
}

/// <summary>
/// The file operations the runner performs under the machine data root and the bootstrap root.
/// </summary>
internal interface IBootstrapUpdateFileSystem
{
    string GetMachineDataRoot();

    string GetProgramFiles();

    string Combine(params string[] paths);

    bool FileExists(string path);

    byte[] ReadAllBytes(string path);

    void CopyFile(string sourcePath, string destinationPath, bool overwrite);

    void DeleteFile(string path);

    void WriteAllBytesAtomically(string path, ReadOnlySpan<byte> contents);
}

internal interface IBootstrapServiceController
{
    void Stop(string serviceName);

    void Start(string serviceName);

    /// <summary>Throws <see cref="TimeoutException"/> if the service is not stopped in time.</summary>
    void WaitForStopped(string serviceName, TimeSpan timeout);
}

internal interface IBootstrapServiceReadinessProbe
{
    /// <summary>
    /// Returns once the running service reports <paramref name="expectedServiceVersion"/>, and
    /// throws <see cref="TimeoutException"/> if it does not within <paramref name="timeout"/>.
    /// </summary>
    void WaitForReady(string expectedServiceVersion, TimeSpan timeout);
}

internal interface IBootstrapHostController
{
    /// <summary>Returns true when the host was running and has been stopped.</summary>
    bool StopForUpdate(TimeSpan timeout);

    void RestartAfterUpdate(bool wasRunning, TimeSpan timeout);
}
