using System.Collections.Generic;

namespace Galmevo.Utils
{
    /// <summary>
    /// A set of values (typically enum flags) compared by content: two sets are Equal when they
    /// hold the same members.
    /// </summary>
    public class Set<T>
    {
        private readonly HashSet<T> _Items;

        public Set(params T[] items)
        {
            _Items = new HashSet<T>(items);
        }

        private Set(IEnumerable<T> items)
        {
            _Items = new HashSet<T>(items);
        }

        public bool IsEmpty { get { return _Items.Count == 0; } }

        public void Add(T item)
        {
            _Items.Add(item);
        }

        public void Remove(T item)
        {
            _Items.Remove(item);
        }

        public bool Contains(T item)
        {
            return _Items.Contains(item);
        }

        /// <summary>A new set holding the members common to this set and other.</summary>
        public Set<T> Intersect(Set<T> other)
        {
            Set<T> result = new Set<T>(_Items);
            result._Items.IntersectWith(other._Items);
            return result;
        }

        public override bool Equals(object obj)
        {
            Set<T> other = obj as Set<T>;
            return other != null && _Items.SetEquals(other._Items);
        }

        public override int GetHashCode()
        {
            int hash = 0;
            foreach (T item in _Items)
                hash ^= EqualityComparer<T>.Default.GetHashCode(item);
            return hash;
        }
    }
}
