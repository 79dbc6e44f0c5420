using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// A map that remembers the order in which keys were first added. Not thread-safe.
    /// </summary>
    public class LinkedHashMap<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> theValues = new Dictionary<TKey, TValue>();
        private readonly List<TKey> theKeys = new List<TKey>();

        /// <summary>
        /// The keys in insertion order, as a live read-only view. Removing a key while iterating
        /// is safe only if the iteration stops there.
        /// </summary>
        public ReadOnlyCollection<TKey> Keys
        {
            get { return theKeys.AsReadOnly(); }
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException.
        /// </summary>
        public TValue this[TKey key]
        {
            get { return theValues[key]; }
        }

        /// <summary>
        /// A key already present keeps its place and takes the new value.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (!theValues.ContainsKey(key))
            {
                theKeys.Add(key);
            }
            theValues[key] = value;
        }

        public bool Remove(TKey key)
        {
            return theValues.Remove(key) && theKeys.Remove(key);
        }
    }
}
