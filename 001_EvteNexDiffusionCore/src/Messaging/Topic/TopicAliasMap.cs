/*
 * Holds a two-way mapping between topic names and aliases in two dictionaries, which Map and Unmap
 * update together so that each alias has one name and each name has one alias. Map, Unmap and
 * Clear are synchronized on the instance, and lookups return null for unknown keys.
 */
using System.Runtime.CompilerServices;
using EvteNex.DiffusionCore.Buffering.Service;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Threading;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicAliasMap : IMessageHeaderTransformer
    {
        private readonly ThreadSafeDictionary<string, string> theNameToAliasMap = new ThreadSafeDictionary<string, string>();
        private readonly ThreadSafeDictionary<string, string> theAliasToNameMap = new ThreadSafeDictionary<string, string>();

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Clear()
        {
            theNameToAliasMap.Clear();
            theAliasToNameMap.Clear();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Map(string topicName, string alias)
        {
            string oldTopicName;
            // An alias already bound to a different topic is an error; rebinding it to the same
            // topic passes.
            if (theAliasToNameMap.TryGetValue(alias, out oldTopicName) && !oldTopicName.Equals(topicName))
            {
                throw new DiffusionAPIException("Failed to map Topic " + topicName + " to alias " + alias +" as alias is already mapped to "+ oldTopicName);
            }
            string oldAlias;
            // Example: after Map("a","x"), a call to Map("a","y") finds the old alias "x" and
            // removes it from the alias map, and the two assignments below leave only a mapped to
            // y.
            if (theNameToAliasMap.TryGetValue(topicName, out oldAlias) && !oldAlias.Equals(alias))
            {
                if (oldTopicName != null)
                {
                    theNameToAliasMap.Remove(oldTopicName);
                }
                theAliasToNameMap.Remove(oldAlias);
            }
            theAliasToNameMap[alias] = topicName;
            theNameToAliasMap[topicName] = alias;
        }

        public string GetAlias(string topicName)
        {
            string alias;
            if (!theNameToAliasMap.TryGetValue(topicName, out alias))
            {
                alias = null;
            }
            return alias;
        }

        public string GetTopicName(string alias)
        {
            string topicName;
            return theAliasToNameMap.TryGetValue(alias, out topicName) ? topicName : null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool Unmap(string alias)
        {
            string topicName;
            // Both directions are removed together; an unknown alias leaves both maps unchanged
            // and returns false.
            if (theAliasToNameMap.TryGetValue(alias, out topicName))
            {
                theAliasToNameMap.Remove(alias);
                theNameToAliasMap.Remove(topicName);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
