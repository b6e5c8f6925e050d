namespace CallerOverlay.App.Services;

public static class SingleInstanceService
{
    private static readonly string MutexName = $@"Local\CallerOverlay.SingleInstance.{Environment.UserName}";

    private static Mutex? _mutex;

    public static bool TryAcquire()
    {
        if (_mutex is not null)
        {
            return true;
        }

        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }

        _mutex = mutex;
        return true;
    }

    /// <summary>
    /// Safe to call more than once, and when the lock was never taken.
    /// </summary>
    public static void Release()
    {
        var mutex = _mutex;
        _mutex = null;
        if (mutex is null)
        {
            return;
        }

        try
        {
            mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Called from a thread that does not own it; disposing still frees the name.
        }
        finally
        {
            mutex.Dispose();
        }
    }
}
