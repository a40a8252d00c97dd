namespace Galmevo.EVLibrary
{
    /// <summary>
    /// The pool a pooled object belongs to (IPoolable&lt;T&gt;.Owner).
    /// </summary>
    internal class ObjectPool<T> where T : IPoolable<T>, new()
    {
    }
}
