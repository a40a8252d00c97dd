using System.Collections.Generic;

namespace Galmevo.WinForms
{
    /// <summary>
    /// A list for very many items, kept in fixed-size blocks so growing it never copies or
    /// reallocates the items already in it.
    /// </summary>
    public class HugeList<T>
    {
        private const int BLOCK_SIZE = 65536;
        private readonly List<T[]> _Blocks = new List<T[]>();

        public int Count { get; private set; }

        public void Add(T item)
        {
            if (Count % BLOCK_SIZE == 0)
                _Blocks.Add(new T[BLOCK_SIZE]);
            _Blocks[Count / BLOCK_SIZE][Count % BLOCK_SIZE] = item;
            Count++;
        }

        public T[] ToArray()
        {
            T[] items = new T[Count];
            for (int block = 0; block * BLOCK_SIZE < Count; block++)
                System.Array.Copy(_Blocks[block], 0, items, block * BLOCK_SIZE, System.Math.Min(BLOCK_SIZE, Count - block * BLOCK_SIZE));
            return items;
        }
    }

    /// <summary>
    /// A dictionary for very many entries, spread over several smaller dictionaries by hash so
    /// no single table grows too large.
    /// </summary>
    public class HugeDictionary<K, V>
    {
        private const int PARTS = 64;
        private readonly Dictionary<K, V>[] _Parts = new Dictionary<K, V>[PARTS];

        public HugeDictionary()
        {
            for (int i = 0; i < PARTS; i++)
                _Parts[i] = new Dictionary<K, V>();
        }

        private Dictionary<K, V> Part(K key)
        {
            return _Parts[(EqualityComparer<K>.Default.GetHashCode(key) & int.MaxValue) % PARTS];
        }

        public void Add(K key, V value)
        {
            Part(key).Add(key, value);
        }

        public bool TryGetValue(K key, out V value)
        {
            return Part(key).TryGetValue(key, out value);
        }
    }
}
