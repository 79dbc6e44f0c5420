/*
 * Selects topics by one exact name, optionally together with their descendants. The constructor
 * stores the bare name in TopicName, while SelectorFullString rebuilds the text with its trailing
 * slashes for SelectorString. Select looks the name up from the given node. Matches applies the
 * same three cases to a name string.
 */
#region

using System.Collections.Generic;
using System.Text;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicSelectorName : TopicSelector {
        public string TopicName { get; private set; }

        public TopicSelectorName(string selector, bool selectsAllBelow, bool selectsAllInclusive)
            : base(SelectorFullString(selector, selectsAllBelow, selectsAllInclusive), selectsAllBelow, selectsAllInclusive)
        {
            TopicName = selector;
        }

        /// <summary>
        /// Example: ("FX", true, true) gives "FX//", ("FX", true, false) gives "FX/", and ("FX",
        /// false, false) gives "FX". The capacity of length plus 2 fits the longest result.
        /// </summary>
        public static string SelectorFullString(string selector, bool allBelow, bool inclusive)
        {
            StringBuilder buffer = new StringBuilder(selector.Length + 2);
            buffer.Append(selector);
            if (inclusive)
            {
                buffer.Append("//");
            }
            else if (allBelow)
            {
                buffer.Append("/");
            }
            return buffer.ToString();
        }

        public override bool IsTopicNameSelector()
        {
            return true;
        }

        public override HashSet<ITopic> Select(TopicTreeNodeImpl node)
        {
            var selection = new HashSet<ITopic>();
            ITopic topic = node.GetTopic(TopicName);
            // A name that is not found yields an empty set rather than null.
            if (topic == null)
            {
                return selection;
            }
            // There are three cases. A plain name gives just the topic. One trailing slash gives
            // only its descendants. Two trailing slashes give the topic and its descendants.
            if (SelectsAllBelow)
            {
                if (SelectsAllInclusive)
                {
                    selection.Add(topic);
                }
                selection.UnionWith(topic.GetAllTopics());
            }
            else
            {
                selection.Add(topic);
            }
            return selection;
        }

        public override bool Matches(string topicName)
        {
            if (IsTopicName(topicName))
            {
                if (TopicName.Equals(topicName))
                {
                    // A below-only selector excludes the named topic itself.
                    if (SelectsAllBelow && !SelectsAllInclusive)
                    {
                        return false;
                    }
                    return true;
                }
                // Requiring the delimiter right after the name means a topic whose name only
                // starts with the same characters, such as FXO compared with FX, is not matched.
                return SelectsAllBelow && topicName.StartsWith(TopicName + TopicTreeNodeBase.nameDelimiter);
            }
            return false;
        }

        public override SelectorType GetType()
        {
            return SelectorType.NAME;
        }
    }
}
