using System.Collections.Generic;
using System.IO;
using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.Messaging.WhoIs
{
    /// <summary>
    /// Typed key/value data that can hold child entries of the same kind.
    /// </summary>
    public interface IWhoIsData
    {
        string Type { get; }

        void SetValue(string key, string value);

        /// <summary>
        /// Takes a PowerCollections ordered dictionary, which keeps insertion order.
        /// </summary>
        void AddValues(OrderedDictionary<string, string> values);

        string GetValue(string key);

        /// <summary>
        /// Values whose keys begin with the given prefix.
        /// </summary>
        List<string> GetValues(string prefix);

        /// <summary>
        /// Get the collection of keys in this map.
        /// </summary>
        ICollection<string> Keys { get; }

        /// <summary>
        /// Adds the child list with the data that are held by this class
        /// </summary>
        /// <param name="child">a <see cref="WhoIsData"/></param>
        void AddChild(IWhoIsData child);

        /// <summary>
        /// Returns list of all children held by this class
        /// </summary>
        List<IWhoIsData> Children();

        /// <summary>
        /// Returns list of all children held by this class
        /// </summary>
        /// <param name="prefix"></param>
        List<IWhoIsData> Children(string prefix);

        /// <summary>
        /// Every data type has a different printing method which is used
        /// for troubleshooting
        /// </summary>
        /// <param name="output">A <see cref="TextWriter"/></param>
        void Print (TextWriter output);


    }
}
