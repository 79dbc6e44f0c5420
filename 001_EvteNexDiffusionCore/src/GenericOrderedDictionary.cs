/*
 * Keeps key and value pairs in insertion order by wrapping a non-generic OrderedDictionary and
 * casting keys and values to the generic types on the way out. The generic members and the
 * explicit non-generic interface members all read and write that one store, so an entry added
 * through either view shows in both, in a single order. Lookup by key and lookup by index reach
 * the same entries, and indexes shift when an entry is inserted or removed before them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// A generic dictionary whose entries keep their insertion order, built over the framework's
    /// non-generic OrderedDictionary. Keys may not be null. Not thread-safe.
    /// </summary>
    public class GenericOrderedDictionary<TKey, TValue> : IGenericOrderedDictionary<TKey, TValue>
    {
        /// <summary>
        /// The one store behind every member: OrderedDictionary keeps a hash lookup and an ordered
        /// list together, so key access and index access see the same entries.
        /// </summary>
        private readonly OrderedDictionary theEntries = new OrderedDictionary();

        public int Count
        {
            get { return theEntries.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// A missing key reads as default(TValue) (null for reference types) rather than throwing,
        /// so topic lookups return null for an absent child. Setting a missing key adds it at the
        /// end.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                // OrderedDictionary's key indexer gives null for a missing key instead of
                // throwing, so an absent key and a stored null both read as default(TValue); with
                // TValue int, a missing key reads as 0.
                object value = theEntries[key];
                return value == null ? default(TValue) : (TValue)value;
            }
            set { theEntries[key] = value; }
        }

        public TValue this[int index]
        {
            // Index 0 is the oldest entry still present: after adding a, b and c and then removing
            // a, index 0 reads b.
            get { return (TValue)theEntries[index]; }
            set { theEntries[index] = value; }
        }

        /// <summary>
        /// A copy of the keys in order, so the dictionary may be changed while it is iterated.
        /// </summary>
        public ICollection<TKey> Keys
        {
            get { return theEntries.Keys.Cast<TKey>().ToList().AsReadOnly(); }
        }

        /// <summary>
        /// A copy of the values in order, so the dictionary may be changed while it is iterated.
        /// </summary>
        public ICollection<TValue> Values
        {
            get { return theEntries.Values.Cast<TValue>().ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Throws ArgumentException for a key already present.
        /// </summary>
        public int Add(TKey key, TValue value)
        {
            theEntries.Add(key, value);
            // The new entry goes at the end, so its index is the count less one: adding to three
            // entries returns 3.
            return theEntries.Count - 1;
        }

        public void Insert(int index, TKey key, TValue value)
        {
            // Inserting x at index 1 of a, b, c gives a, x, b, c, and every entry after the index
            // moves up by one.
            theEntries.Insert(index, key, value);
        }

        public bool ContainsKey(TKey key)
        {
            return theEntries.Contains(key);
        }

        public bool Remove(TKey key)
        {
            // The test comes first because OrderedDictionary.Remove returns nothing and passes
            // over a missing key, so the bool result has to come from here.
            if (!theEntries.Contains(key))
            {
                return false;
            }
            theEntries.Remove(key);
            return true;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            // Contains is tested before the read because the indexer cannot tell a missing key
            // from a stored null.
            bool found = theEntries.Contains(key);
            value = found ? (TValue)theEntries[key] : default(TValue);
            return found;
        }

        public void Clear()
        {
            theEntries.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Yields pairs in insertion order straight from the store, so changing the dictionary
            // during this loop makes the underlying enumerator throw, unlike looping over the
            // copies that Keys and Values return.
            foreach (DictionaryEntry entry in theEntries)
            {
                yield return new KeyValuePair<TKey, TValue>((TKey)entry.Key, (TValue)entry.Value);
            }
        }

        #region Interface members reached only through the interfaces

        void IDictionary<TKey, TValue>.Add(TKey key, TValue value)
        {
            Add(key, value);
        }

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            TValue value;
            // A pair matches only when its key is present and the stored value equals the given
            // one under the default comparer, so a stored null matches a pair whose value is null.
            return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes the entry only when both key and value match; a key holding a different
            // value is left in place.
            return ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(item) && Remove(item.Key);
        }

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            // Copies through the generic enumerator, so the pairs land in the array in insertion
            // order.
            this.ToList().CopyTo(array, arrayIndex);
        }

        object IOrderedDictionary.this[int index]
        {
            get { return theEntries[index]; }
            set { theEntries[index] = value; }
        }

        void IOrderedDictionary.Insert(int index, object key, object value)
        {
            theEntries.Insert(index, key, value);
        }

        void IOrderedDictionary.RemoveAt(int index)
        {
            theEntries.RemoveAt(index);
        }

        IDictionaryEnumerator IOrderedDictionary.GetEnumerator()
        {
            return theEntries.GetEnumerator();
        }

        object IDictionary.this[object key]
        {
            get { return theEntries[key]; }
            set { theEntries[key] = value; }
        }

        ICollection IDictionary.Keys
        {
            get { return theEntries.Keys; }
        }

        ICollection IDictionary.Values
        {
            get { return theEntries.Values; }
        }

        bool IDictionary.IsFixedSize
        {
            get { return false; }
        }

        bool IDictionary.Contains(object key)
        {
            return theEntries.Contains(key);
        }

        void IDictionary.Add(object key, object value)
        {
            theEntries.Add(key, value);
        }

        void IDictionary.Remove(object key)
        {
            theEntries.Remove(key);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return theEntries.GetEnumerator();
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return ((ICollection)theEntries).SyncRoot; }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            theEntries.CopyTo(array, index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
