/*
 * Contracts for pooled objects notified when acquired and released, with a generic form recording
 * the owning ObjectPool.
 */
using System;
using Galmevo.EVLibrary.Classes;

namespace Galmevo.EVLibrary
{
    internal interface IPoolable : IDisposable
    {
        void OnAcquire();
        void OnRelease();
    }

    internal interface IPoolable<T> : IPoolable where T : IPoolable<T>, new()
    {
        ObjectPool<T> Owner { get; set; }
    }
}
