/*
 * The constructor turns the ORDER BY text into a list of (name, descending) pairs. Compare walks
 * that list in order and reads each member through GetValue. The first time a runtime type and
 * name are seen, GetValue looks for a property and then a field of that name, and it caches a
 * getter for that pair. Repeated comparisons during a sort therefore skip the reflection search.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Galmevo.Utils
{
    /// <summary>
    /// Compares objects by a list of members given as "Name [ASC|DESC], Name [ASC|DESC], …"
    /// (ascending when no direction is given), like an SQL ORDER BY. Members are properties or
    /// fields, public or not, looked up by reflection on each object's own type; the values must
    /// be IComparable. Later members only break ties of earlier ones, and null sorts first.
    /// </summary>
    public class DynamicComparer<T> : IComparer<T>
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private readonly List<KeyValuePair<string, bool>> _SortKeys = new List<KeyValuePair<string, bool>>();
        /// <summary>
        /// Getters are keyed by runtime type and name, because objects of different derived types
        /// in one list can resolve the name to different members.
        /// </summary>
        private readonly Dictionary<KeyValuePair<Type, string>, Func<object, object>> _Getters = new Dictionary<KeyValuePair<Type, string>, Func<object, object>>();

        public DynamicComparer(string orderBy)
        {
            foreach (string part in orderBy.Split(','))
            {
                // For example, "Name DESC, Id" yields (Name, true) then (Id, false). Empty parts
                // are skipped, so an empty string gives no keys and every pair compares equal.
                string[] words = part.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words.Length > 2)
                    throw new ArgumentException("Invalid sort expression: " + part.Trim());
                bool descending = false;
                if (words.Length == 2)
                {
                    if (string.Equals(words[1], "DESC", StringComparison.OrdinalIgnoreCase))
                        descending = true;
                    else if (!string.Equals(words[1], "ASC", StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("Invalid sort direction: " + words[1]);
                }
                _SortKeys.Add(new KeyValuePair<string, bool>(words[0], descending));
            }
        }

        public int Compare(T x, T y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            // A null object sorts before any other, whatever the directions of the keys.
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            foreach (KeyValuePair<string, bool> key in _SortKeys)
            {
                object a = GetValue(x, key.Key);
                object b = GetValue(y, key.Key);
                int result;
                // A null member value sorts first under an ascending key; a descending key negates
                // the result and puts it last.
                if (a == null)
                    result = b == null ? 0 : -1;
                else if (b == null)
                    result = 1;
                else
                    result = ((IComparable)a).CompareTo(b);
                if (result != 0)
                    return key.Value ? -result : result;
            }
            return 0;
        }

        private object GetValue(object obj, string name)
        {
            Type type = obj.GetType();
            KeyValuePair<Type, string> cacheKey = new KeyValuePair<Type, string>(type, name);
            Func<object, object> getter;
            if (!_Getters.TryGetValue(cacheKey, out getter))
            {
                PropertyInfo prop = FindProperty(type, name);
                if (prop != null)
                {
                    // A property of the name wins over a field of the same name.
                    getter = o => prop.GetValue(o, null);
                }
                else
                {
                    FieldInfo field = FindField(type, name);
                    // A missing member throws at the first comparison that needs it, not in the
                    // constructor.
                    if (field == null)
                        throw new ArgumentException(string.Format("{0} has no property or field {1}", type.Name, name));
                    getter = o => field.GetValue(o);
                }
                _Getters[cacheKey] = getter;
            }
            return getter(obj);
        }

        // Private members of base classes are not returned for a derived type, so each class up
        // the chain is searched in turn.
        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, Flags | BindingFlags.DeclaredOnly);
                // Indexers are skipped, since they need arguments to be read.
                if (p != null && p.GetIndexParameters().Length == 0)
                    return p;
            }
            return null;
        }

        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Flags | BindingFlags.DeclaredOnly);
                if (f != null)
                    return f;
            }
            return null;
        }
    }
}
