namespace Framework.Utils;

/// <summary>
/// Awaitable lock over a SemaphoreSlim: use as `using (await AsyncLocker.Lock(mutex))`; disposing
/// the result releases the semaphore.
/// </summary>
public static class AsyncLocker
{
    public static async Task<IDisposable> Lock(SemaphoreSlim mutex)
    {
        await mutex.WaitAsync();
        return new Releaser(mutex);
    }

    private sealed class Releaser(SemaphoreSlim mutex) : IDisposable
    {
        public void Dispose() => mutex.Release();
    }
}
