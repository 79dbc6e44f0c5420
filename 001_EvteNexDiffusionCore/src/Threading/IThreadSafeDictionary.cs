/*
 * Extends IDictionary with MergeSafe and RemoveSafe, whose out overloads report through removed
 * whether an entry went away, plus TryAdd and TryRemove, which return bool.
 */
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Threading
{
    public interface IThreadSafeDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        void MergeSafe(TKey key, TValue newValue);

        void RemoveSafe(TKey key);

        void MergeSafe(TKey key, TValue newValue, out bool removed);

        void RemoveSafe(TKey key, out bool removed);

        bool TryAdd(TKey key, TValue value);

        bool TryRemove (TKey key);
    }
}
