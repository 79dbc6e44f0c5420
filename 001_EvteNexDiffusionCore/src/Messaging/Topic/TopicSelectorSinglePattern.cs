#region

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicSelectorSinglePattern : TopicSelector {
        public Regex thePattern;

        /// <summary>
        /// The whole specifier is one regular expression, matched against full topic names.
        /// </summary>
        public TopicSelectorSinglePattern(String specifier, bool allBelow, bool inclusive)
            : base(TopicSelectorName.SelectorFullString(specifier, allBelow, inclusive), allBelow, inclusive)
        {
            thePattern = new Regex(specifier);
        }

        public override bool IsTopicNameSelector()
        {
            return false;
        }

        public override HashSet<ITopic> Select(TopicTreeNodeImpl node)
        {
            return node.GetTopics(this);
        }

        /// <summary>
        /// The pattern is matched against the full topic name, unanchored, as tree selection does.
        /// </summary>
        public override bool Matches(string topicName)
        {
            return thePattern.IsMatch(topicName);
        }

        public override SelectorType GetType()
        {
            return SelectorType.PATTERN;
        }
    }
}
