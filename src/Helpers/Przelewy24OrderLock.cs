/*
 * Serializes work per order GUID with one SemaphoreSlim per key in a shared map. Disposing the
 * returned lease releases the semaphore and drops the map entry once it is idle, so the map does
 * not grow without bound.
 */
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

public static class Przelewy24OrderLock
{
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> semaphores = new();

    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        while (true)
        {
            var semaphore = semaphores.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
            // On timeout the lease is still returned but holds nothing, and disposing it releases
            // nothing.
            var acquired = await semaphore.WaitAsync(timeoutMs);
            lock (semaphores)
            {
                //a holder that released meanwhile may have removed this semaphore from the map: take the mapped one
                if (!acquired || (semaphores.TryGetValue(orderGuid, out var current) && current == semaphore))
                    return new Lease(orderGuid, semaphore, acquired);
            }

            // This semaphore was removed or replaced while we waited, so it is handed back and the
            // loop retries with the currently mapped one.
            semaphore.Release();
        }
    }

    private sealed class Lease : IDisposable
    {
        private readonly Guid orderGuid;
        private readonly SemaphoreSlim semaphore;
        private readonly bool acquired;
        private bool released;

        public Lease(Guid orderGuid, SemaphoreSlim semaphore, bool acquired)
        {
            this.orderGuid = orderGuid;
            this.semaphore = semaphore;
            this.acquired = acquired;
        }

        public void Dispose()
        {
            if (released)
                return;

            // The released flag makes repeated Dispose calls harmless.
            released = true;
            if (acquired)
                semaphore.Release();

            // The entry is removed only when no one holds the semaphore. The key-and-value removal
            // never drops a newer semaphore that was mapped for the same GUID.
            lock (semaphores)
                if (semaphore.CurrentCount == 1)
                    semaphores.TryRemove(new KeyValuePair<Guid, SemaphoreSlim>(orderGuid, semaphore));
        }
    }
}
