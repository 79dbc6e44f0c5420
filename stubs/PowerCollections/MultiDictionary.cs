// Stand-in for the PowerCollections library, which no package registry serves: written from this
// project's callers, with only the members they use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Wintellect.PowerCollections
{
    /// <summary>
    /// A dictionary in which a key holds several values. A key is present only while it holds at
    /// least one value. Count is the number of keys. Not thread-safe.
    /// </summary>
    public class MultiDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, ICollection<TValue>>>
    {
        private readonly Dictionary<TKey, List<TValue>> theValues = new Dictionary<TKey, List<TValue>>();
        private readonly bool theAllowDuplicateValues;

        /// <summary>
        /// With allowDuplicateValues true, adding a value the key already holds keeps another copy;
        /// with false such an Add does nothing.
        /// </summary>
        public MultiDictionary(bool allowDuplicateValues)
        {
            theAllowDuplicateValues = allowDuplicateValues;
        }

        public int Count
        {
            get { return theValues.Count; }
        }

        /// <summary>
        /// The values of a key, as a live collection: removing the key while iterating it ends the
        /// iteration with InvalidOperationException. An unknown key throws KeyNotFoundException.
        /// </summary>
        public ICollection<TValue> this[TKey key]
        {
            get { return theValues[key]; }
        }

        /// <summary>
        /// A live, read-only view of every key and value pair, one pair per value, duplicates
        /// included.
        /// </summary>
        public ICollection<KeyValuePair<TKey, TValue>> KeyValuePairs
        {
            get { return new PairCollection(this); }
        }

        public void Add(TKey key, TValue value)
        {
            List<TValue> values;
            if (!theValues.TryGetValue(key, out values))
            {
                values = new List<TValue>();
                theValues.Add(key, values);
            }
            if (theAllowDuplicateValues || !values.Contains(value))
            {
                values.Add(value);
            }
        }

        public bool ContainsKey(TKey key)
        {
            return theValues.ContainsKey(key);
        }

        /// <summary>
        /// Removes the key with all its values. The key's collection is emptied too, so a loop over
        /// it stops.
        /// </summary>
        public bool Remove(TKey key)
        {
            List<TValue> values;
            if (!theValues.TryGetValue(key, out values))
            {
                return false;
            }
            values.Clear();
            return theValues.Remove(key);
        }

        /// <summary>
        /// Removes one copy of the value from the key; the key goes once it holds nothing. Returns
        /// whether the value was removed.
        /// </summary>
        public bool Remove(TKey key, TValue value)
        {
            List<TValue> values;
            if (!theValues.TryGetValue(key, out values) || !values.Remove(value))
            {
                return false;
            }
            if (values.Count == 0)
            {
                theValues.Remove(key);
            }
            return true;
        }

        public void Clear()
        {
            theValues.Clear();
        }

        /// <summary>
        /// Yields each key with a copy of its values, so the dictionary may be changed while a
        /// yielded collection is iterated.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, ICollection<TValue>>> GetEnumerator()
        {
            return theValues
                .Select(entry => new KeyValuePair<TKey, ICollection<TValue>>(entry.Key, entry.Value.ToArray()))
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Reads the owner on every call, so it always shows the current pairs.
        /// </summary>
        private sealed class PairCollection : ICollection<KeyValuePair<TKey, TValue>>
        {
            private readonly MultiDictionary<TKey, TValue> theOwner;

            public PairCollection(MultiDictionary<TKey, TValue> owner)
            {
                theOwner = owner;
            }

            public int Count
            {
                get { return theOwner.theValues.Values.Sum(values => values.Count); }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public bool Contains(KeyValuePair<TKey, TValue> item)
            {
                List<TValue> values;
                return theOwner.theValues.TryGetValue(item.Key, out values) && values.Contains(item.Value);
            }

            public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
            {
                this.ToList().CopyTo(array, arrayIndex);
            }

            public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
            {
                return theOwner.theValues
                    .SelectMany(entry => entry.Value.Select(value => new KeyValuePair<TKey, TValue>(entry.Key, value)))
                    .GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public void Add(KeyValuePair<TKey, TValue> item)
            {
                throw new NotSupportedException();
            }

            public bool Remove(KeyValuePair<TKey, TValue> item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }
        }
    }
}
