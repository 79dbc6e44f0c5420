using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvteNex.DiffusionCore.Exceptions;
using System.Runtime.CompilerServices;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>A single topic tree node used within a topic tree. This implementation supports <code>Topic</code>s with child topics i.e.
    /// going deeper into the tree. Such node types are usually referred to as <code>branches</code>.</summary>
    public class TopicTreeNodeImpl : TopicTreeNodeBase
    {
        /// <summary>Contains node name.</summary>
        private readonly string theName;

        /// <summary>Contains back reference.</summary>
        private readonly TopicTreeNodeImpl theParent;

        /// <summary>
        /// Kept in a field so the setter can pass the flag down to children as well as record it.
        /// </summary>
        private bool thisIsAutoSubscribing;

        /// <summary>Contains children of branch node in an immutable collection.</summary>
        private GenericOrderedDictionary<string, ITopic> Children { get; set; }

        /// <summary>IsAutoSubscribe flag. If set child clients with matching session names or matching topic names are automatically subscribed to topic when this flag is set.</summary>
        /// <returns>true if this is an auto subscribing topic node.</returns>
        public override bool IsAutoSubscribe
        {
            get
            {
                return thisIsAutoSubscribing;
            }
            set
            {
                thisIsAutoSubscribing = value;
                // Setting true subscribes current clients to this node; root is skipped because it
                // has no topic of its own.
                if (value)
                {
                    if (!IsRoot)
                    {
                        ((ITopic)this).SubscribeClients(false);
                    }
                }
                // The flag is passed to children, and each child passes it to its own, so one call
                // sets the whole subtree.
                foreach (ITopic aTopic in GetTopics())
                {
                    aTopic.IsAutoSubscribe = value;
                }
            }
        }

        /// <summary>
        /// -1 marks the hash as not yet computed; a name that really hashes to -1 is recomputed on
        /// every call.
        /// </summary>
        private int theTopicHashCode = -1;

        /// <summary>Create a new node.</summary>
        /// <param name="name">Topic name.</param>
        /// <param name="parent">Parent node.</param>
        public TopicTreeNodeImpl(String name, TopicTreeNodeImpl parent)
        {
            theParent = parent;
            // A null or empty name leaves theName null; other names are trimmed, so " a " and "a"
            // collide as keys.
            if (!String.IsNullOrEmpty(name))
            {
                theName = name.Trim();
            }
        }

        /// <summary>Add a new child node.</summary>
        /// <param name="child">Child node.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddChild(ITopic child)
        {
            if (child != null)
            {
                String aKey = child.NodeName;

                // Children is created on first add and set back to null when the last child is
                // removed.
                if (Children == null)
                {
                    Children = new GenericOrderedDictionary<string, ITopic>();
                }
                else if (Children.ContainsKey(aKey))
                {
                    // Topics under root have no parent name, so only the bare name is reported.
                    if (IsRoot)
                    {
                        throw new TopicInvalidException("Topic " + aKey + " already exists.");
                    }
                    throw new TopicInvalidException("Topic " + GetHierarchicName() + " already has a child topic called " + aKey);
                }
                Children.Add(aKey, child);
            }
        }

        /// <summary>Get the fully hierarchic entity name of this topic tree node.</summary>
        /// <returns>Entity name.</returns>
        public string GetHierarchicName()
        {
            if (IsRoot)
            {
                // No name for root.
                return String.Empty;
            }

            // Children of root have no leading separator, so "a/b" rather than "/a/b".
            if (theParent.IsRoot)
            {
                // No leading separator char.
                return NodeName;
            }

            return theParent.GetHierarchicName() + "/" + NodeName;
        }

        /// <summary>Remove the child node.</summary>
        /// <param name="child">Child to remove.</param>
        /// <returns>Removed topic. This may be null if the topic does not exist amongst the children.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ITopic RemoveChild(ITopic child)
        {
            ITopic aTopic = null;

            if (Children != null)
            {
                // Synchronised like AddChild, so an add cannot come between the remove and the
                // dropping of an empty dictionary.
                aTopic = Children[child.NodeName];
                Children.Remove(child.NodeName);
                if (aTopic != null)
                {
                    if (Children.Count == 0)
                    {
                        // Dropping an empty dictionary keeps Children null exactly when there are
                        // no children, which the readers rely on.
                        Children = null;
                    }
                }
            }
            return aTopic;
        }

        /// <summary>Select configured child topics (i.e. child topics that are types of topic node), whose names match the given regular expression.</summary>
        /// <param name="topics">Where selected topics will be copied.</param>
        /// <param name="pattern">Topic name pattern to match on.</param>
        /// <param name="selectsAllBelow">True if all descendant topics are to be selected.</param>
        /// <param name="inclusive">If including parent for selectsAllBelow.</param>
        public void SelectChildTopics(HashSet<ITopic> topics, Regex pattern, bool selectsAllBelow, bool inclusive)
        {
            if (Children == null)
            {
                return;
            }

            foreach (ITopic aTopic in Children.Values)
            {
                // Matches against the full topic name, unlike the pattern-list overload, which
                // matches each level's node name.
                MatchCollection aMatches = pattern.Matches(aTopic.Name);
                if (aMatches.Count > 0)
                {
                    // With selectsAllBelow the matching topic is added only when inclusive, and
                    // all its descendants are collected.
                    if (selectsAllBelow)
                    {
                        // check include parent for grandchildren
                        if (inclusive)
                        {
                            topics.Add(aTopic);
                        }
                        ((TopicTreeNodeImpl)aTopic).GetAllTopics(topics);
                    }
                    else
                    {
                        topics.Add(aTopic);

                        // Check for branches and recurse if need to search for grandchildren.
                        var aTopicTreeNode = aTopic as TopicTreeNodeImpl;
                        if (aTopicTreeNode != null)
                        {
                            // Recursion here passes false for selectsAllBelow, so matching
                            // continues below a match.
                            aTopicTreeNode.SelectChildTopics(topics, pattern, false, inclusive);
                        }
                    }
                }
                else
                {
                    var aChildTopicTreeNode = aTopic as TopicTreeNodeImpl;
                    // no match but maybe match deeper down the branch hence recurse on type branch topics and search.
                    if (aChildTopicTreeNode != null)
                    {
                        // Non-matching branches are still searched, because a deeper topic's full
                        // name may match.
                        aChildTopicTreeNode.SelectChildTopics(topics, pattern, selectsAllBelow, inclusive);
                    }
                }
            }
        }

        private void SelectChildTopics(HashSet<ITopic> topics, List<Regex> patterns, int index, bool selectsAllBelow,
                                       bool inclusive)
        {
            if (Children == null)
            {
                return;
            }

            Regex aPattern = patterns[index];
            // Each pattern matches one level: pattern i applies to depth i below this node, for
            // example patterns a, b select a/b.
            bool aIsLastPattern = (index == patterns.Count - 1);

            foreach (ITopic aTopic in Children.Values)
            {
                MatchCollection aMatches = aPattern.Matches(aTopic.NodeName);
                if (aMatches.Count > 0)
                {
                    // Matching here is by node name only, so a pattern matches one level.
                    if (aIsLastPattern)
                    {
                        if (selectsAllBelow)
                        {
                            if (inclusive)
                            {
                                topics.Add(aTopic);
                            }
                            // The cast assumes every child is a TopicTreeNodeImpl; any other
                            // ITopic throws InvalidCastException.
                            ((TopicTreeNodeImpl)aTopic).GetAllTopics(topics);
                        }
                        else
                        {
                            topics.Add(aTopic);
                        }
                    }
                    else
                    {
                        // select children based on the next matching index of patterns if any.
                        ((TopicTreeNodeImpl)aTopic).SelectChildTopics(topics, patterns, index + 1, selectsAllBelow, inclusive);
                    }
                }
            }
        }

        /// <summary>Get a child node. Usually this is a <code>TopicTreeNode</code> object but may be another node
        /// in the hierarchy in certain tree structures.</summary>
        /// <param name="name">Required child node name.</param>
        /// <returns>Child node. This is null if child doesn't exist.</returns>
        public override ITopic GetTopic(string name)
        {
            ITopic aTopic = null;

            if (!String.IsNullOrEmpty(name))
            {
                var aChildren = Children;
                if (aChildren != null)
                {
                    // A compound name such as "a/b/c" is walked one level at a time.
                    String[] aTopicNames = name.Split(Convert.ToChar(nameDelimiter));
                    aTopic = aChildren[aTopicNames[0]];
                    if (aTopic != null && aTopicNames.Length > 1)
                    {
                        // Part of a compound topic name requiring some traversing down the tree.
                        for (int i = 1; i < aTopicNames.Length; i++)
                        {
                            aTopic = aTopic.GetTopic(aTopicNames[i]);
                            if (aTopic == null)
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            return aTopic;
        }

        /// <summary>Return an indication of whether the named topic has been added as a child node of this
        /// node. Note that two topics with the same name will not both appear here. The name refers to
        /// the <code>&lt;b&gt;base&lt;/b&gt;</code> name of the topic.</summary>
        /// <param name="name">Topic name.</param>
        /// <returns>Topic is a child indicator.</returns>
        public override bool HasTopic(string name)
        {
            // Accepts compound names, so any descendant counts, not only direct children.
            return GetTopic(name) != null;
        }

        /// <summary>Return an indication of whether this topic node has any child nodes.</summary>
        /// <returns>Has child node indicator.</returns>
        public override bool HasTopics()
        {
            return Children != null && Children.Count > 0;
        }

        /// <summary>Return the child topics of this node.</summary>
        /// <returns>All child topics.</returns>
        public override HashSet<ITopic> GetTopics()
        {
            HashSet<ITopic> aResult = new HashSet<ITopic>();

            var aChildren = Children;
            if (aChildren != null)
            {
                foreach (ITopic aTopic in aChildren.Values)
                {
                    aResult.Add(aTopic);
                }
            }
            return aResult;
        }

        /// <summary>Return the child topics of this node.</summary>
        /// <param name="filter">Topic filter expression.</param>
        /// <returns>All child topics.</returns>
        public override HashSet<ITopic> GetTopics(string filter)
        {
            var aChildren = Children;
            HashSet<ITopic> aResult;
            if (aChildren != null)
            {
                try
                {
                    // Parse and select errors are wrapped so callers see one exception type
                    // carrying the filter text.
                    aResult = TopicSelector.Parse(filter).Select(this);
                }
                catch (Exception aException)
                {
                    throw new TopicInvalidException("Invalid topic filter specifier: " + filter, aException);
                }
            }
            else
            {
                // An empty node returns an empty set without parsing, so an invalid filter only
                // throws on a node that has children.
                return new HashSet<ITopic>();
            }
            return aResult;
        }

        /// <summary>Return all of the topics at any level below this node.
        /// The topics selected are all non-branch nodes in the hierarchy at all levels below this node.
        /// </summary>
        /// <returns>All topics in tree below this node.</returns>
        public override HashSet<ITopic> GetAllTopics()
        {
            var aTopics = new HashSet<ITopic>();

            var aChildren = Children;
            if (aChildren != null)
            {
                foreach (ITopic aTopic in aChildren.Values)
                {
                    aTopics.Add(aTopic);
                    // Recursion includes branch nodes as well as leaves, despite the summary.
                    aTopics.UnionWith(aTopic.GetAllTopics());
                }
            }

            return aTopics;
        }

        /// <summary>Return the child topics of this node.</summary>
        /// <param name="topicSet">Topic set. Contains any set of names and/or regular expressions.</param>
        /// <returns>All child topics.</returns>
        /// <exception cref="TopicInvalidException">Error remembering specified topic.</exception>
        public override HashSet<ITopic> GetTopics(TopicSet topicSet)
        {
            if (topicSet == null)
            {
                return new HashSet<ITopic>();
            }

            var aTopics = new HashSet<ITopic>();
            foreach (string aSelector in topicSet)
            {
                try
                {
                    // An invalid selector in the set is skipped, so the result is the union of the
                    // valid ones only.
                    aTopics.UnionWith(GetTopics(aSelector));
                }
                catch (Exception)
                {
                    // Ignore invalid select expression.
                }
            }
            return aTopics;
        }

        /// <summary>Select any topic owned by this topic node. A set of topics
        /// matching the criteria of the given selector is returned.
        /// There is no guarantee that the size of the set
        /// will be 1. The set returned may contain zero or more elements.
        /// </summary>
        /// <param name="selector">Topic selection criteria.</param>
        /// <returns>Set of selected topics.</returns>
        public override HashSet<ITopic> GetTopics(TopicSelector selector)
        {
            // A null selector or a node with no children gives an empty set.
            if (selector != null && HasTopics())
            {
                var aTopics = new HashSet<ITopic>();
                GetTopics(selector, aTopics);
                return aTopics;
            }
            return new HashSet<ITopic>();
        }

        /// <summary>Remove topic entry and all its children. Actual removal from internal structures is based on many factors and may not be immediate.</summary>
        public override void Remove()
        {
            if (theParent != null)
            {
                theParent.RemoveChild((ITopic)this);
            }
        }

        /// <summary>Get the unqualified, base, display name for this topic tree node.
        /// All usages will see this base name held in the type specified by this method.</summary>
        /// <returns>Base name. For example, <code>/a/b/c/d</code> should return type <code>d</code>.</returns>
        public override string NodeName
        {
            get
            {
                return theName;
            }
        }

        /// <summary>Get the parent node.</summary>
        /// <returns>Parent node. This may be top of hierarchy.</returns>
        public override ITopicTreeNode Parent
        {
            get
            {
                return theParent;
            }
        }

        /// <summary>Returns an indicator as to whether this node is the root topic.
        /// It is unparented and its name is the single character <code>"/"</code>.</summary>
        /// <returns>Node is root topic indicator.</returns>
        /// <see cref="TopicTreeNodeBase.Parent"/>
        public override bool IsRoot
        {
            get
            {
                return false;
            }
        }

        /// <summary>Gets the root of this topic tree.</summary>
        /// <returns>Root topic tree.</returns>
        public override ITopicTree GetRoot()
        {
            return theParent.GetRoot();
        }

        /// <summary>Gets the hash code.</summary>
        /// <returns>The hash code.</returns>
        public override int Hashcode
        {
            get
            {
                if (theTopicHashCode == -1)
                {
                    theTopicHashCode = GetHierarchicName().GetHashCode();
                }
                return theTopicHashCode;
            }
        }

        /// <summary>Returns a value indicating whether the specified Object has the same value as the current Object.</summary>
        /// <param name="obj">The Object to compare. </param>
        /// <returns>True if the obj parameter is the same type as the current Object and has the same value.</returns>
        public override bool Equals(object obj)
        {
            return obj != null && (obj is TopicTreeNodeImpl) && obj.GetHashCode() == GetHashCode();
        }

        /// <summary>Returns a unique identifier for the current Object.</summary>
        /// <returns>This overrides Hashcode.GetHashCode.</returns>
        public override int GetHashCode()
        {
            if (theTopicHashCode == -1)
            {
                theTopicHashCode = GetHierarchicName().GetHashCode();
            }
            return theTopicHashCode;
        }

        private void GetTopics(TopicSelector selector, HashSet<ITopic> topics)
        {
            switch (selector.GetType())
            {
                case TopicSelector.SelectorType.ALL:
                    // Inclusive adds this node itself, except at root, which is not a topic.
                    if (selector.SelectsAllInclusive && !IsRoot)
                    {
                        topics.Add((ITopic)this);
                        GetAllTopics(topics);
                    }
                    else
                    {
                        // Select all topics below this node.
                        GetAllTopics(topics);
                    }
                    break;
                case TopicSelector.SelectorType.NAME:
                    // The name may be compound, resolved relative to this node.
                    var aTopic = GetTopic(((TopicSelectorName)selector).TopicName);
                    if (aTopic != null)
                    {
                        if (selector.SelectsAllBelow)
                        {
                            if (selector.SelectsAllInclusive)
                            {
                                topics.Add(aTopic);
                            }
                            ((TopicTreeNodeImpl)aTopic).GetAllTopics(topics);
                        }
                        else
                        {
                            topics.Add(aTopic);
                        }
                    }
                    break;
                case TopicSelector.SelectorType.PATTERN:
                    var aSinglePattern = selector as TopicSelectorSinglePattern;
                    // Selectors that are not of the expected class are ignored and select nothing.
                    if (aSinglePattern != null)
                    {
                        SelectChildTopics(topics, aSinglePattern.thePattern, aSinglePattern.SelectsAllBelow, aSinglePattern.SelectsAllInclusive);
                    }
                    break;
                case TopicSelector.SelectorType.PATTERNS:
                    var aPatterns = selector as TopicSelectorPatterns;
                    if (aPatterns != null)
                    {
                        SelectChildTopics(topics, aPatterns.Patterns, 0, aPatterns.SelectsAllBelow, aPatterns.SelectsAllInclusive);
                    }
                    break;
            }
        }

        private void GetAllTopics(HashSet<ITopic> topics)
        {
            if (Children == null)
            {
                return;
            }

            foreach (ITopic aTopic in Children.Values)
            {
                // The cast below requires every child to be a TopicTreeNodeImpl.
                topics.Add(aTopic);
                ((TopicTreeNodeImpl)aTopic).GetAllTopics(topics);
            }
        }
    }
}
