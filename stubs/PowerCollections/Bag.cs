// Stand-in for the PowerCollections library, which no package registry serves: written from this
// project's callers, with only the members they use.
using System.Collections.Generic;

namespace Wintellect.PowerCollections
{
    /// <summary>
    /// A collection that keeps duplicates: adding the same item twice holds it twice. Callers use
    /// Add, Count and enumeration only.
    /// </summary>
    public class Bag<T> : List<T>
    {
    }
}
