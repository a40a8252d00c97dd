using System;
using System.Collections.Generic;

namespace Galmevo.Utils
{
    /// <summary>List helpers that copy the items themselves (through ICloneable), not just the references.</summary>
    public static class AdapaUtils
    {
        /// <summary>A new list holding a clone of each item (null items stay null).</summary>
        public static List<T> DeepCloneList<T>(this List<T> source) where T : ICloneable
        {
            if (source == null)
                return null;
            List<T> result = new List<T>(source.Count);
            DeepCopyList(result, source);
            return result;
        }

        /// <summary>Replaces the contents of dest with clones of the items of source.</summary>
        public static void DeepCopyList<T>(List<T> dest, List<T> source) where T : ICloneable
        {
            DeepCopyList(dest, source, null);
        }

        /// <summary>
        /// Replaces the contents of dest with clones of those items of source that are also in
        /// include (all of them when include is null), in source order.
        /// </summary>
        public static void DeepCopyList<T>(List<T> dest, List<T> source, List<T> include) where T : ICloneable
        {
            dest.Clear();
            foreach (T item in source)
            {
                if (include != null && !include.Contains(item))
                    continue;
                dest.Add(item == null ? item : (T)item.Clone());
            }
        }
    }
}
