using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EvteNex.DiffusionCore.Threading
{
    /// <summary>
    /// A dictionary whose writers take an internal lock and whose lookups (indexer, TryGetValue,
    /// ContainsKey, Count) take no lock. It is built over Hashtable, which is safe for many readers
    /// alongside one writer at a time. Each value is boxed, so a lookup reads key presence and value
    /// in one step. Keys, Values, CopyTo and enumeration copy the entries under the lock.
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue> : IThreadSafeDictionary<TKey, TValue>
    {
        private readonly Hashtable theTable = new Hashtable();
        private readonly object theLock = new object();

        public int Count
        {
            get { return theTable.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Reading a missing key throws KeyNotFoundException; setting adds or replaces.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                if (!TryGetValue(key, out value))
                {
                    throw new KeyNotFoundException();
                }
                return value;
            }
            set
            {
                lock (theLock)
                {
                    theTable[key] = new StrongBox<TValue>(value);
                }
            }
        }

        public ICollection<TKey> Keys
        {
            get { return Snapshot().Select(entry => entry.Key).ToList(); }
        }

        public ICollection<TValue> Values
        {
            get { return Snapshot().Select(entry => entry.Value).ToList(); }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            StrongBox<TValue> box = (StrongBox<TValue>)theTable[key];
            value = box == null ? default(TValue) : box.Value;
            return box != null;
        }

        public bool ContainsKey(TKey key)
        {
            return theTable.ContainsKey(key);
        }

        /// <summary>
        /// Throws ArgumentException for a key already present.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            lock (theLock)
            {
                theTable.Add(key, new StrongBox<TValue>(value));
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public bool TryAdd(TKey key, TValue value)
        {
            lock (theLock)
            {
                if (theTable.ContainsKey(key))
                {
                    return false;
                }
                theTable.Add(key, new StrongBox<TValue>(value));
                return true;
            }
        }

        /// <summary>
        /// Adds the key, or replaces its value.
        /// </summary>
        public void MergeSafe(TKey key, TValue newValue)
        {
            bool removed;
            MergeSafe(key, newValue, out removed);
        }

        /// <summary>
        /// removed reports whether an old value was replaced.
        /// </summary>
        public void MergeSafe(TKey key, TValue newValue, out bool removed)
        {
            lock (theLock)
            {
                removed = theTable.ContainsKey(key);
                theTable[key] = new StrongBox<TValue>(newValue);
            }
        }

        public bool Remove(TKey key)
        {
            lock (theLock)
            {
                if (!theTable.ContainsKey(key))
                {
                    return false;
                }
                theTable.Remove(key);
                return true;
            }
        }

        /// <summary>
        /// Removes the pair only while the key still holds that value.
        /// </summary>
        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (theLock)
            {
                return Contains(item) && Remove(item.Key);
            }
        }

        public void RemoveSafe(TKey key)
        {
            Remove(key);
        }

        public void RemoveSafe(TKey key, out bool removed)
        {
            removed = Remove(key);
        }

        public bool TryRemove(TKey key)
        {
            return Remove(key);
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            TValue value;
            return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }

        public void Clear()
        {
            lock (theLock)
            {
                theTable.Clear();
            }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            Snapshot().CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Hashtable enumeration fails if a writer runs during it, so the copy is taken under the
        /// lock.
        /// </summary>
        private List<KeyValuePair<TKey, TValue>> Snapshot()
        {
            lock (theLock)
            {
                return theTable.Cast<DictionaryEntry>()
                    .Select(entry => new KeyValuePair<TKey, TValue>((TKey)entry.Key, ((StrongBox<TValue>)entry.Value).Value))
                    .ToList();
            }
        }
    }
}
