/*
 * Holds per-topic comparators keyed by exact topic name, falling back to a shared default when a
 * topic has none. Setting a comparator replaces any earlier entry. Null arguments to set, and null
 * or empty names to remove, are ignored.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    using System.Collections.Generic;

    public static class TopicMessageComparators
    {
        /// <summary>
        /// Public and writable, so reassigning it changes the fallback for every topic without its
        /// own entry.
        /// </summary>
        public static TopicMessageComparator defaultComparator = new TopicMessageComparator();

        private static readonly Dictionary<string, TopicMessageComparator> theComparators =
            new Dictionary<string, TopicMessageComparator>();

        public static TopicMessageComparator GetComparator(string topic)
        {
            TopicMessageComparator comparator;
            // A null name, an unknown name or a null stored entry all fall back to the default.
            if (topic == null || !theComparators.TryGetValue(topic, out comparator) || comparator == null)
            {
                return defaultComparator;
            }
            return comparator;
        }

        public static void SetComparator(string topic, TopicMessageComparator comparator)
        {
            if (topic != null && comparator != null)
            {
                theComparators[topic] = comparator;
            }
        }

        public static void RemoveComparator(string topic)
        {
            if (!string.IsNullOrEmpty(topic))
            {
                theComparators.Remove(topic);
            }
        }
    }
}
