// Stand-in for the PowerCollections library, which no package registry serves: written from this
// project's callers, with only the members they use.
using System.Collections.Generic;

namespace Wintellect.PowerCollections
{
    /// <summary>
    /// A collection without duplicates and without a defined order. Add returns false, and changes
    /// nothing, for an item already held.
    /// </summary>
    public class Set<T> : HashSet<T>
    {
        public Set()
        {
        }

        /// <summary>
        /// Duplicate items in the source collapse into one entry.
        /// </summary>
        public Set(IEnumerable<T> collection)
            : base(collection)
        {
        }
    }
}
