/*
 * Describes a dictionary that also keeps entries in insertion order and allows them to be reached
 * by position. It unites the non-generic ordered and generic dictionary contracts with typed
 * positional members.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// A generic dictionary whose entries keep their insertion order.
    /// </summary>
    public interface IGenericOrderedDictionary<TKey, TValue>
        : IOrderedDictionary,
        IDictionary,
        ICollection,
        IDictionary<TKey, TValue>,
        ICollection<KeyValuePair<TKey, TValue>>,
        IEnumerable<KeyValuePair<TKey, TValue>>,
        IEnumerable
    {
        /// <summary>
        /// Returns an int, unlike IDictionary&lt;TKey, TValue&gt;.Add, which returns void.
        /// </summary>
        int Add(TKey key, TValue value);

        void Insert(int index, TKey key, TValue value);

        /// <summary>
        /// Redeclares the positional indexer typed as TValue, hiding the object-typed one inherited
        /// from IOrderedDictionary.
        /// </summary>
        TValue this[int index]
        {
            get;
            set;
        }
    }
}
