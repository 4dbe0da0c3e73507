// Stand-in for the host application's lock and dispatcher services: in-memory implementations.
using System;
using System.Collections.Generic;
using System.Threading;
using Maps.Plugins.Interfaces.Services;

namespace Stubs.HostServices
{
    /// <summary>
    /// The host's system lock: one lock for the whole system, owned by a key object. The owner may
    /// lock again (re-entrant, counted); any other key waits until every lock of the owner is disposed.
    /// </summary>
    public sealed class SystemLockService : ISystemLockService
    {
        private readonly object sync = new object();
        private object owner;
        private int count;

        public IDisposable Lock(object key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (sync)
            {
                while (owner != null && !Equals(owner, key))
                    Monitor.Wait(sync);
                owner = key;
                count++;
            }
            return new Releaser(this);
        }

        private void Release()
        {
            lock (sync)
            {
                if (count == 0) return;
                count--;
                if (count == 0)
                {
                    owner = null;
                    Monitor.PulseAll(sync);
                }
            }
        }

        private sealed class Releaser : IDisposable
        {
            private SystemLockService service;
            public Releaser(SystemLockService service) => this.service = service;
            public void Dispose() => Interlocked.Exchange(ref service, null)?.Release();
        }
    }

    /// <summary>One exclusive lock per layer guid.</summary>
    public sealed class LayerLockService : ILayerLockService
    {
        private readonly Dictionary<Guid, LayerLock> locks = new Dictionary<Guid, LayerLock>();

        public ILayerLock this[Guid layerGuid]
        {
            get
            {
                lock (locks)
                {
                    if (!locks.TryGetValue(layerGuid, out var layerLock))
                        locks[layerGuid] = layerLock = new LayerLock(layerGuid);
                    return layerLock;
                }
            }
        }

        private sealed class LayerLock : ILayerLock
        {
            private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
            private readonly Guid layerGuid;

            public LayerLock(Guid layerGuid) => this.layerGuid = layerGuid;

            public IDisposable WaitForLock(TimeSpan timeout)
            {
                if (!semaphore.Wait(timeout))
                    throw new TimeoutException($"Layer {layerGuid} is locked.");
                return new Releaser(semaphore);
            }

            private sealed class Releaser : IDisposable
            {
                private SemaphoreSlim semaphore;
                public Releaser(SemaphoreSlim semaphore) => this.semaphore = semaphore;
                public void Dispose() => Interlocked.Exchange(ref semaphore, null)?.Release();
            }
        }
    }

    /// <summary>The host's UI dispatcher: runs each action at once, one at a time, on the calling thread.</summary>
    public sealed class DispatcherService : IDispatcherService
    {
        private readonly object sync = new object();

        public void Invoke(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (sync)
            {
                action();
            }
        }
    }
}
