/*
 * Claims a named system mutex without waiting, so another process using the same name gets false
 * from TryAcquire until Dispose releases it.
 */
namespace Prirelix.Edge.Host.Shell;

public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex mutex;
    private bool acquired;
    private bool disposed;

    public SingleInstanceGuard(string mutexName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mutexName);
        mutex = new Mutex(false, mutexName);
    }

    public bool TryAcquire()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (acquired)
        {
            return true;
        }

        try
        {
            acquired = mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means its last owner ended without releasing it, and ownership
            // still passes to this thread, so it counts as acquired.
            acquired = true;
        }

        return acquired;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        if (acquired)
        {
            // ReleaseMutex has to run on the thread that acquired the mutex, so Dispose belongs on
            // that thread.
            mutex.ReleaseMutex();
            acquired = false;
        }

        mutex.Dispose();
        disposed = true;
    }
}
