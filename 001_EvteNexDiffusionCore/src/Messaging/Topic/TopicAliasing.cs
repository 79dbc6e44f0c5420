/*
 * Assigns process-wide short aliases to topic names and looks them up in either direction, using
 * static dictionaries shared by all callers. An alias is aliasPrefix followed by the Base32 form
 * of the UTF-8 bytes of a decimal counter, so each mapped name gets a distinct alias.
 * TopicStatusMessage uses these aliases both when writing and when reading its topic header.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using EvteNex.DiffusionCore.Threading;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public static class TopicAliasing
    {
        /// <summary>
        /// This field is public and writable, and TopicStatusMessage also splits headers on it, so
        /// changing it affects both writing and parsing.
        /// </summary>
        public static string aliasPrefix = "!";

        private static readonly ThreadSafeDictionary<string, string> theAliasToNameMap = new ThreadSafeDictionary<string, string>();
        private static readonly ThreadSafeDictionary<string, string> theNameToAliasMap = new ThreadSafeDictionary<string, string>();

        /// <summary>
        /// Never reset, not even by Clear, so aliases issued after a Clear continue the numbering.
        /// </summary>
        private static int theTopicAliasNumber = 0;

        public static void MapTopicAlias(string topicName)
        {
            //don't map too small strings
            if (topicName.Length > 4)
            {

                // The name is checked once without the lock and again inside it, so concurrent
                // calls for the same new name create only one alias.
                if (!theNameToAliasMap.ContainsKey(topicName))
                {
                    lock (typeof(TopicAliasing))
                    {
                        if (!theNameToAliasMap.ContainsKey(topicName))
                        {
                            theTopicAliasNumber++;
                            string alias = aliasPrefix + Base32.ToBase32String(System.Text.Encoding.UTF8.GetBytes(theTopicAliasNumber.ToString(CultureInfo.InvariantCulture)));
                            theNameToAliasMap.Add(topicName, alias);
                            theAliasToNameMap.Add(alias, topicName);
                        }
                    }
                }
            }
        }

        public static string GetTopicLoadHeaderValue(string topicName)
        {
            if (theNameToAliasMap.ContainsKey(topicName))
            {
                // Returns the name with its alias appended, for example "prices/gbp" followed by
                // an alias that starts with "!"; a name without an alias comes back unchanged.
                return topicName + theNameToAliasMap[topicName];
            }
            else
            {
                return topicName;
            }
        }

        public static string GetAlias(string topicName)
        {
            if (theNameToAliasMap.ContainsKey(topicName))
            {
                return theNameToAliasMap[topicName];
            }
            else
            {
                return null;
            }
        }

        public static string GetTopicName(string alias)
        {
            if (theAliasToNameMap.ContainsKey(alias))
            {
                return theAliasToNameMap[alias];
            }
            else
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Clear()
        {
            theAliasToNameMap.Clear();
            theNameToAliasMap.Clear();
        }
    }
}
