/*
 * Selects every topic. The form "/" returns all topics below a node, and "//" also includes the
 * node itself when that node is not the root. Matches accepts any string that is a valid topic
 * name.
 */
#region

using System.Collections.Generic;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicSelectorAll : TopicSelector {
        private static readonly int allHashcode = "".GetHashCode();

        public TopicSelectorAll(bool inclusive)
            : base(inclusive ? "//" : "/", true, inclusive)
        {
        }

        public override bool IsTopicNameSelector()
        {
            return false;
        }

        public override HashSet<ITopic> Select(TopicTreeNodeImpl node)
        {
            // At the root both forms return the same set, the one GetAllTopics gives.
            if (SelectsAllInclusive && !node.IsRoot)
            {
                var selection = new HashSet<ITopic> { node as ITopic };
                selection.UnionWith(node.GetAllTopics());
                return selection;
            }
            return node.GetAllTopics();
        }

        public override bool Matches(string topicName)
        {
            return IsTopicName(topicName);
        }

        public override SelectorType GetType()
        {
            return SelectorType.ALL;
        }
    }
}
