/*
 * Serializes callers through one static single-permit semaphore; disposing the lease that
 * EnterAsync returns frees the permit.
 */
namespace Syvania.Data.Synchronization;

public static class PrivateInventoryLocalGate
{
    static readonly SemaphoreSlim Gate = new(1, 1);
    public static async Task<IDisposable> EnterAsync(CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        return new Lease();
    }
    sealed class Lease : IDisposable
    {
        int disposed;

        public void Dispose()
        {
            // Only the first Dispose releases; a second Release on this one-permit semaphore would
            // throw.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                Gate.Release();
        }
    }
}
