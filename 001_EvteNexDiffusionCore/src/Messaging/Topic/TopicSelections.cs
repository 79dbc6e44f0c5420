#region

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    /// Ordered list of subscribe and unsubscribe selectors. For any one topic, a later matching
    /// entry overrides an earlier one.
    /// </summary>
    public class TopicSelections
    {
        readonly List<TopicSelectionsEntry> theSelections = new List<TopicSelectionsEntry>();

        public void AddSubscriptions(TopicSet topicSet)
        {
            AddEntries(topicSet, TopicSelectionsEntry.SelectionType.Subscribe);
        }

        public void AddUnsubscriptions(TopicSet topicSet)
        {
            AddEntries(topicSet, TopicSelectionsEntry.SelectionType.Unsubscribe);
        }

        /// <summary>
        ///   Determines whether the supplied topic is selected.
        /// </summary>
        /// <param name="topic"> topic to be matched </param>
        /// <returns> True if the topic is selected </returns>
        public bool Selects(ITopic topic)
        {
            return Selects(topic.Name);
        }

        /// <summary>
        ///   Determines whether the supplied topic is selected.
        /// </summary>
        /// <param name="topicName"> topic to be matched </param>
        /// <returns> True if the topic is selected </returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool Selects(String topicName)
        {
            // The last matching entry wins. For example, subscribe "A//" and then unsubscribe
            // "A/B" leaves A selected but not A/B. With no entries, nothing is selected.
            var selected = false;
            foreach (TopicSelectionsEntry entry in theSelections)
            {
                if (entry.IsSubscribe())
                {
                    if (entry.Selects(topicName))
                    {
                        selected = true;
                    }
                }
                else if(entry.Selects(topicName))
                {
                    selected = false;
                }
            }
            return selected;
        }

        /// <summary>
        /// Synchronized locks this instance so concurrent adds do not corrupt the list. Selects
        /// takes the same lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void AddEntries(IEnumerable<String> topicSet, TopicSelectionsEntry.SelectionType type)
        {
            foreach (String topicString in topicSet)
            {
                // A string that fails to parse is skipped, so one bad entry does not stop the rest
                // from being added.
                try
                {
                    TopicSelector selector = TopicSelector.Parse(topicString);
                    theSelections.Add(new TopicSelectionsEntry(type, selector));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
