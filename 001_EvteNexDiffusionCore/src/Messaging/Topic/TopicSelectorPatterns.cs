#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvteNex.DiffusionCore.Exceptions;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicSelectorPatterns : TopicSelector {
        readonly List<Regex> thePatterns = new List<Regex>();

        public List<Regex> Patterns
        {
            get { return thePatterns; }
        }

        public TopicSelectorPatterns(String specifier, bool selectsAllBelow, bool selectsAllInclusive)
            : base(specifier, selectsAllBelow, selectsAllInclusive)
        {
            // One regex per level, split on the topic delimiter. An invalid regex is rethrown as
            // TopicInvalidException naming the bad level.
            foreach (var filterStr in specifier.Split(Convert.ToChar(TopicTreeNodeBase.nameDelimiter)))
            {
                try
                {
                    thePatterns.Add(new Regex(filterStr));
                }
                catch (Exception e)
                {
                    throw new TopicInvalidException("Invalid regular expression pattern: " + filterStr, e);
                }
            }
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
        /// A name with as many levels as there are patterns matches unless the selector is
        /// below-only (one trailing slash); a deeper name matches only an all-below selector. Each
        /// leading level must match its own pattern. Regex.IsMatch is unanchored, so a partial
        /// match within a level is enough.
        /// </summary>
        public override bool Matches(string topicName)
        {
            String[] nodes = topicName.Split(TopicTreeNodeBase.nameDelimiterChar);
            int patternCount = thePatterns.Count;
            int levelCount = nodes.Length;
            if (patternCount > levelCount)
            {
                return false;
            }
            if (patternCount == levelCount)
            {
                if (SelectsAllBelow && !SelectsAllInclusive)
                {
                    return false;
                }
            }
            else if (!SelectsAllBelow)
            {
                return false;
            }
            return !thePatterns.Where((t, i) => !t.IsMatch(nodes[i])).Any();
        }

        public override SelectorType GetType()
        {
            return SelectorType.PATTERNS;
        }
    }
}
