// Stand-in for C5's HashSet<T> (the C5 Generic Collection Library): the members the library calls,
// over System.Collections.Generic.HashSet<T>.
using System.Collections.Generic;
using System.Linq;

namespace C5
{
    public class HashSet<T> : System.Collections.Generic.HashSet<T>
    {
        public void AddAll(IEnumerable<T> items)
        {
            UnionWith(items);
        }

        public void RemoveAll(IEnumerable<T> items)
        {
            ExceptWith(items);
        }

        public T[] ToArray()
        {
            return Enumerable.ToArray(this);
        }
    }
}
