using System.Threading;

internal sealed class ServiceState2
{
    private static ServiceState2 instance;
    private bool _isReady;
    private bool _isEnabled;

    private ServiceState2()
    {
        SetEnabled(false);
        SetReady(false);
    }

    private static object _lock = new object();
    public static ServiceState2 GetInstance()
    {
        // Created lazily. The lock guards only the first creation.
        if (instance != null)
            return instance;

        lock (_lock)
        {
            if (instance == null)
                instance = new ServiceState2();
        }

        return instance;
    }

    public static void WaitUntilReady(int MaxWait)
    {
        int iSleepMs = 1000;
        // MaxWait is in milliseconds and readiness is polled once per second. For example, 2500
        // checks at 0, 1000 and 2000. On timeout it returns silently, so callers must check
        // IsReady themselves.
        for (int i = 0; i < MaxWait; i += iSleepMs)
        {
            if (GetInstance().IsReady())
            {
                return;
            }

            System.Threading.Thread.Sleep(iSleepMs);
        }
    }

    public bool IsReady()
    {
        return _isReady;
    }

    public void SetReady(bool isReady)
    {
        _isReady = isReady;
    }

    public bool IsEnabled()
    {
        return _isEnabled;
    }

    public void SetEnabled(bool isEnabled)
    {
        _isEnabled = isEnabled;
    }
}
