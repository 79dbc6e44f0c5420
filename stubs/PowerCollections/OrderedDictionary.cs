// Stand-in for the PowerCollections library, which no package registry serves: written from this
// project's callers, with only the members they use.
using System.Collections.Generic;

namespace Wintellect.PowerCollections
{
    /// <summary>
    /// A dictionary kept sorted by key, so enumeration and Keys run from the smallest key by the
    /// default comparer, not in insertion order. Add throws for a key already present and the
    /// indexer throws KeyNotFoundException for a missing key.
    /// </summary>
    public class OrderedDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>
    {
        /// <summary>
        /// Adds every pair; a key already present takes the value from the pairs.
        /// </summary>
        public void AddMany(IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            foreach (KeyValuePair<TKey, TValue> pair in pairs)
            {
                this[pair.Key] = pair.Value;
            }
        }
    }
}
