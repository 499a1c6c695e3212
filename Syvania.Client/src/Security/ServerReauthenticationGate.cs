namespace Syvania.Client.Security;

/// <summary>Lets one server re-authentication run at a time; TryEnter never waits.</summary>
public static class ServerReauthenticationGate
{
    private static int _held;

    public static bool IsActive => Volatile.Read(ref _held) == 1;

    /// <summary>Null when already held; otherwise held until the returned handle is disposed.</summary>
    public static IDisposable? TryEnter() =>
        Interlocked.CompareExchange(ref _held, 1, 0) == 0 ? new Release() : null;

    private sealed class Release : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Volatile.Write(ref _held, 0);
        }
    }
}
