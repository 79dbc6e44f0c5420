/*
 * An ordered list of distinct topic strings that also accepts comma-separated input. The
 * constructors split each argument on the delimiter, drop empty pieces and add the rest through
 * Add, which skips duplicates, so topics keep the order in which they first appeared. ToString
 * joins the topics back with the same delimiter. Validate checks each entry as a topic name or,
 * optionally, as a selector.
 */
#region

using System.Collections.Generic;
using System.Text;
using EvteNex.DiffusionCore.Logging;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    [System.Serializable]
    public class TopicSet : LinkedList<string> {
        /// <summary>
        /// Used both for splitting and for joining. It is a public static field, so changing it
        /// affects every set from then on.
        /// </summary>
        public static char delimiter = ',';

        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        public IEnumerator<string> Iterator
        {
            get { return GetEnumerator(); }
        }

        public int Size
        {
            get { return Count; }
        }

        /// <summary>
        /// Builds a new list on each read, so changing the returned list does not change the set.
        /// </summary>
        public List<string> Topics
        {
            get
            {
                var topicsList = new List<string>(Count);
                topicsList.AddRange(this);
                return topicsList;
            }
        }

        public string[] TopicsArray
        {
			get
			{
				var topicsArray = new string[Count];
				CopyTo(topicsArray, 0);
			    return topicsArray;
			}
        }

        public TopicSet() { }

        /// <summary>
        /// Reads a set written by serialization, as server details holding topics are when saved.
        /// </summary>
        protected TopicSet(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        public TopicSet(params string[] topics)
        {
            if (topics != null)
            {
                foreach (string topic in topics)
                {
                    AddTopicString(topic);
                }
            }
        }

        public TopicSet(IEnumerable<string> topics)
        {
            if (topics != null)
            {
                foreach (string topic in topics)
                {
                    AddTopicString(topic);
                }
            }
        }

        /// <summary>
        /// Example: "A,,B,A" adds A and then B, because the empty piece is dropped and the second A
        /// is a duplicate. Pieces are not trimmed, so " B" and "B" count as different topics. A
        /// null or empty argument adds nothing.
        /// </summary>
        private void AddTopicString(string topics)
        {
            if (!string.IsNullOrEmpty(topics))
            {
                foreach (var topic in topics.Split(delimiter))
                {
                    if (topic.Length > 0)
                    {
                        Add(topic);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false at the first bad entry after logging it. A valid topic name passes without
        /// being parsed. With selectors allowed, an entry passes if TopicSelector.Parse accepts it.
        /// An empty set returns true.
        /// </summary>
        public bool Validate(bool allowSelectors)
        {
            foreach (string topic in this) // Each topic
            {
                if (!TopicSelector.IsTopicName(topic))
                {
                    if (allowSelectors)
                    {
                        try
                        {
                            TopicSelector.Parse(topic);
                        }
                        catch (System.Exception)
                        {
                            LogService.Error("Invalid topic selector: " + topic);
                            return false;
                        }
                    }
                    else
                    {
                        LogService.Error("Invalid topic name: " + topic);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Contains is a linear scan, so adding n topics takes on the order of n squared
        /// comparisons. Because this method hides LinkedList's Add instead of overriding it, the
        /// duplicate check applies to calls made through a TopicSet reference.
        /// </summary>
        public new bool Add(string topic)
        {
            bool added = !Contains(topic);
            if (added)
            {
                AddLast(topic);
            }
            return added;
        }

        /// <summary>
        /// Example: a set holding A and then B gives "A,B", and an empty set gives an empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            bool needsDelimiter = false;
            foreach (string topicName in this)
            {
                if (needsDelimiter)
                {
                    sb.Append(delimiter);
                }
                else
                {
                    needsDelimiter = true;
                }
                sb.Append(topicName);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same result as IsEmpty, because the instance it is called on exists.
        /// </summary>
        public bool IsNullOrEmpty()
        {
            return IsEmpty;
        }
    }
}
