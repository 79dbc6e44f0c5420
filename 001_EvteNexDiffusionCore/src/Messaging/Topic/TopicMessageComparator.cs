/*
 * Orders messages so that topic messages group by topic name and, within one topic, by timestamp.
 * Any pair that is not two topic messages is left to the base comparer's CompareMessage.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicMessageComparator : MessageComparator
    {
        public override int Compare(IMessageBase message1, IMessageBase message2)
        {
            // The same reference, including two nulls, is equal without further checks.
            if (message1 == message2)
            {
                return 0;
            }

            if (AreTopicMessages(message1, message2))
            {
                ITopicMessage topicMessage1 = (ITopicMessage) message1;
                ITopicMessage topicMessage2 = (ITopicMessage) message2;
                // Topic name decides first: topics "a" and "b" give a negative result whatever the
                // timestamps.
                int comparison = topicMessage1.TopicName.CompareTo(topicMessage2.TopicName);
                if (comparison == 0)
                {
                    return CompareTopicMessage(topicMessage1, topicMessage2);
                }
                return comparison;
            }
            else
            {
                return CompareMessage(message1, message2);
            }
        }

        private static bool AreTopicMessages(IMessageBase message1, IMessageBase message2)
        {
            // A null on either side sends the pair to CompareMessage.
            if (message1 == null || message2 == null)
            {
                return false;
            }

            return message1.IsTopicMessage() && message2.IsTopicMessage();
        }

        /// <summary>
        /// Timestamps 5 and 9 give -1, 9 and 5 give 1, and equal timestamps give 1.
        /// </summary>
        private static int CompareTopicMessage(IMessageBase message1, IMessageBase message2)
        {
            long stamp1 = message1.Timestamp;
            long stamp2 = message2.Timestamp;

            return stamp1 < stamp2 ? -1 : 1;
        }
    }
}
