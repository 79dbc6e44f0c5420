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
        /// No regex is built here; thePattern stays null unless set from outside.
        /// </summary>
        public TopicSelectorSinglePattern(String specifier, bool allBelow, bool inclusive)
            : base(TopicSelectorName.SelectorFullString(specifier, allBelow, inclusive), allBelow, inclusive)
        {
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
        /// Always throws, so TopicSelections.Selects throws if it holds an entry of this type.
        /// </summary>
        public override bool Matches(string topicName)
        {
            throw new NotSupportedException("Matching is not supported by single pattern selectors.");
        }

        public override SelectorType GetType()
        {
            return SelectorType.PATTERN;
        }
    }
}
