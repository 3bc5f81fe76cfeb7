using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

/// <summary>
/// Process-local serialisation of authorization/capture/void bookkeeping for one order.
///
/// Two nopCommerce admin clicks (or a click racing a notification) would otherwise read the same
/// transaction and credit it twice; this lock closes the read-modify-write window on one node.
///
/// For a multi-instance deployment replace this with a distributed lock keyed on the same guid.
/// </summary>
public static class PostFinanceOrderLock
{
    static readonly ConcurrentDictionary<Guid, SemaphoreSlim> locks = new();

    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        var semaphore = locks.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
        var acquired = await semaphore.WaitAsync(timeoutMs);
        //a holder that released this semaphore has already taken it out of the map: wait on the current one instead
        if (acquired && (!locks.TryGetValue(orderGuid, out var current) || current != semaphore))
        {
            semaphore.Release();
            return await LockAsync(orderGuid, timeoutMs);
        }
        return new Releaser(orderGuid, semaphore, acquired);
    }

    sealed class Releaser : IDisposable
    {
        readonly Guid orderGuid;
        readonly SemaphoreSlim semaphore;
        readonly bool acquired;
        bool disposed;

        public Releaser(Guid orderGuid, SemaphoreSlim semaphore, bool acquired)
        {
            this.orderGuid = orderGuid;
            this.semaphore = semaphore;
            this.acquired = acquired;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            if (acquired)
            {
                //out of the map before the release, so no caller can hold it while a newcomer gets a new one
                locks.TryRemove(new KeyValuePair<Guid, SemaphoreSlim>(orderGuid, semaphore));
                semaphore.Release();
            }
        }
    }
}
