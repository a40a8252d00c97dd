using System.Collections.Generic;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// A pool of reusable objects of one type: Acquire hands out a free object (or a new one) and
    /// Release takes it back, calling the object's OnAcquire/OnRelease hooks.
    /// </summary>
    internal class ObjectPool<T> where T : IPoolable<T>, new()
    {
        private readonly Stack<T> _Free = new Stack<T>();

        public T Acquire()
        {
            T item = _Free.Count > 0 ? _Free.Pop() : new T();
            item.Owner = this;
            item.OnAcquire();
            return item;
        }

        public void Release(T item)
        {
            item.OnRelease();
            _Free.Push(item);
        }
    }
}
