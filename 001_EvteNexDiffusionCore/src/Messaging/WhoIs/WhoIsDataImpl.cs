/*
 * Holds one whois response as an OrderedDictionary of key/value details plus an optional list of
 * child responses, so responses nest into a tree. Details are set, read and filtered by key
 * prefix, children are filtered by the prefix of their Type, and Print writes each node and then
 * its children recursively.
 */
using System.Collections.Generic;
using System.IO;
using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.Messaging.WhoIs
{
    /// <summary>
    /// The default implementation of a whois response container
    /// </summary>
    public class WhoIsDataImpl : IWhoIsData
    {
        private readonly OrderedDictionary<string, string> theDetails;
        private List<IWhoIsData> theChildren;

        public WhoIsDataImpl() : this(null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">The data that was provided for the call or null</param>
        public WhoIsDataImpl(OrderedDictionary<string, string> data)
        {
            // A null argument gets a fresh empty dictionary. Otherwise the caller's dictionary
            // object itself is kept, so later changes made through either reference are seen by
            // both.
            theDetails = data ?? new OrderedDictionary<string, string>();
        }

        /// <summary>
        /// The first key, or null if there aren't any keys
        /// </summary>
        public string Type
        {
            get
            {
                if (theDetails.Count == 0)
                {
                    return null;
                }
                // The Count check above guarantees that MoveNext finds an entry, so Current is the
                // first key in the dictionary's enumeration order.
                var enumerator = theDetails.GetEnumerator();
                enumerator.MoveNext();
                return enumerator.Current.Key;
            }
        }

        public void SetValue(string key, string value)
        {
            // A key that is already present has its old value replaced.
            theDetails[key] = value;
        }

        public void AddValues(OrderedDictionary<string, string> values)
        {
            theDetails.AddMany(values);
        }

        public string GetValue(string key)
        {
            return theDetails[key];
        }

        public List<string> GetValues(string prefix)
        {
            List<string> values = new List<string>();
            foreach (var item in theDetails)
            {
                // This matches keys by prefix: for example, keys addr1, addr2 and name with prefix
                // addr return two values in enumeration order. A null prefix makes StartsWith
                // throw ArgumentNullException.
                if (item.Key.StartsWith(prefix))
                {
                    values.Add(item.Value);
                }
            }
            return values;
        }

        public ICollection<string> Keys
        {
            get { return theDetails.Keys; }
        }

        public void AddChild(IWhoIsData child)
        {
            if (child != null)
            {
                // The list is created on the first non-null child, and null children are ignored.
                if (theChildren == null)
                {
                    theChildren = new List<IWhoIsData>();
                }
                theChildren.Add(child);
            }
        }

        public List<IWhoIsData> Children()
        {
            // When children exist, the internal list itself is returned, so callers can change it;
            // otherwise each call gets a new empty list.
            return theChildren == null ? new List<IWhoIsData>() : theChildren;
        }

        public List<IWhoIsData> Children(string prefix)
        {
            List<IWhoIsData> values = new List<IWhoIsData>();
            foreach (var item in Children())
            {
                // A null prefix, or a child with no keys, is skipped rather than throwing, so
                // Children(null) returns an empty list.
                if (prefix != null && item.Type != null && item.Type.StartsWith(prefix))
                {
                    values.Add(item);
                }
            }
            return values;
        }

        public void Print(TextWriter output)
        {
            if (output == null)
            {
                return;
            }
            // A null Type prints as empty text between the markers. The entries follow as
            // key=value, and then each child prints after its parent.
            output.Write("\n*** " + Type + " ***");

            foreach (var entry in theDetails)
            {
                output.Write(entry.Key + "=" + theDetails[entry.Key]);
            }

            if (theChildren != null)
            {
                foreach (IWhoIsData child in theChildren)
                {
                    child.Print(output);
                }
            }
        }
    }
}
