using System;
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>Abstract base class for any node in the topic tree.</summary>
    public abstract class TopicTreeNodeBase : ITopicTreeNode
    {
        /// <summary>Separator used to separate topics and branches in the <code>name</code> property of a <code>TopicTree</code>.</summary>
        public static String nameDelimiter = "/";

        /// <summary>Separator used to separate topics and branches in the <code>name</code> property of a <code>TopicTree</code>.</summary>
        public static char nameDelimiterChar = '/';

        /// <summary>IsAutoSubscribe flag. If set child clients with matching session names or matching topic names are automatically subscribed to a topic when this flag is set.</summary>
        /// <returns>true if this is an auto subscribing topic node.</returns>
        public virtual bool IsAutoSubscribe { get; set; }

        /// <summary>Get the unqualified, base, display name for this topic tree node.
        /// All usages will see this base name held in the type specified by this method.</summary>
        /// <remarks>Not <code>NodeName</code>. Note that <code>Topic</code> uses <code>TopicName</code>.</remarks>
        /// <returns>Base name. For example, <code>/a/b/c/d</code> should return type <code>d</code>.</returns>
        public abstract string NodeName { get; }

        /// <summary>Get the parent node.</summary>
        /// <returns>Parent node. This may be top of hierarchy.</returns>
        /// <see cref="IsRoot"/>
        public abstract ITopicTreeNode Parent { get; }

        /// <summary>Returns an indicator as to whether this node is the root topic.
        /// It is unparented and its type is the single character <code>"/"</code>.</summary>
        /// <returns>Node is root topic indicator.</returns>
        public abstract bool IsRoot { get; }

        /// <summary>Gets the root of this topic tree.</summary>
        /// <returns>Root topic tree.</returns>
        public abstract ITopicTree GetRoot();

        /// <summary>Gets the root of this topic tree, as <see cref="GetRoot"/> does.</summary>
        public virtual ITopicTree Root
        {
            get { return GetRoot(); }
        }

        /// <summary>Gets the depth of this node: the root is at 0 and its children at 1.</summary>
        public virtual int Level
        {
            get { return IsRoot ? 0 : Parent.Level + 1; }
        }

        /// <summary>Return the hashcode, not the hierarchic name hashcode.</summary>
        /// <returns>Hash code</returns>
        public abstract int Hashcode { get; }

        /// <summary>Gets a child node. Usually this is a <code>ITopic</code> object but may be another node
        /// in the hierarchy in certain tree structures (for example <code>TopicDynamicHierarchy</code>).</summary>
        /// <param name="name">Required child node name.</param>
        /// <returns>Child node. This is null if child doesn't exist.</returns>
        public abstract ITopic GetTopic(string name);

        /// <summary>Return an indication of whether the named topic has been added as a child node of this
        /// node. Note that two topics with the same name will not both appear here. The name refers to
        /// the <code>&lt;b&gt;base&lt;/b&gt;</code> name of the topic.</summary>
        /// <param name="name">Topic name.</param>
        /// <returns>Topic is a child indicator.</returns>
        public abstract bool HasTopic(string name);

        /// <summary>Return an indication of whether this topic node has any child nodes.</summary>
        /// <returns>Has child node indicator.</returns>
        public abstract bool HasTopics();

        /// <summary>Return the child topics of this node.</summary>
        /// <returns>All child topics.</returns>
        public abstract HashSet<ITopic> GetTopics();

        /// <summary>Return the child topics of this node.</summary>
        /// <param name="filter">Topic filter expression.</param>
        /// <returns>All child topics.</returns>
        public abstract HashSet<ITopic> GetTopics(string filter);

        /// <summary>Return all of the topics at any level below this node.
        /// The topics selected are all non-branch nodes in the hierarchy at all levels below this node.
        /// </summary>
        /// <returns>All topics in tree below this node.</returns>
        public abstract HashSet<ITopic> GetAllTopics();

        /// <summary>Return the child topics of this node.</summary>
        /// <param name="topicSet">Topic set. Contains any set of names and/or regular expressions.</param>
        /// <returns>All child topics.</returns>
        public abstract HashSet<ITopic> GetTopics(TopicSet topicSet);

        /// <summary>Select any topic owned by this topic node. A set of topics
        /// matching the criteria of the given selector is returned.
        /// There is no guarantee that the size of the set
        /// will be 1. The set returned may contain zero or more elements.
        /// </summary>
        /// <param name="selector">Topic selection criteria.</param>
        /// <returns>Set of selected topics.</returns>
        public abstract HashSet<ITopic> GetTopics(TopicSelector selector);

        /// <summary>Remove topic entry and all its children. Actual removal from internal structures is based on many factors and may not be immediate.</summary>
        public abstract void Remove();
    }
}
