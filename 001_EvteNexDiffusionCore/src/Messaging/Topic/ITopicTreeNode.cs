using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    /// The topic tree is composed of nodes each which represent a level in the hierarchy. Each level in the tree is to represent the "topic", which is to be used by clients.
    /// </summary>
    public interface ITopicTreeNode
    {
        /// <summary>
        /// Looks up a topic by name. HasTopic checks only direct children.
        /// </summary>
        ITopic GetTopic(string name);

        /// <summary>
        /// Indicates whether this node has a topic with the given name.
        /// </summary>
        /// <param name="name">The topic name.</param>
        /// <returns>True, if this node has a topic with the given name as a direct child.
        /// </returns>
        bool HasTopic(string name);

        /// <summary>
        /// Checks whether this node has any child topics.
        /// </summary>
        /// <returns></returns>
        bool HasTopics();

        /// <summary>
        /// Retrieve all the direct child topics of this node.
        /// </summary>
        /// <returns></returns>
        HashSet<ITopic> GetTopics();

        /// <summary>
        /// Retrieve all topics that match the given name filter and are immediate children of this node.
        /// </summary>
        /// <param name="filter">The filter pattern name to search topics for.</param>
        /// <returns>The list of matching topics</returns>
        HashSet<ITopic> GetTopics(string filter);

        /// <summary>
        /// Retrieve all child topics of this node, including indirectly nested topics.
        /// </summary>
        /// <returns>The complete list of child topics for this node.</returns>
        HashSet<ITopic> GetAllTopics();


        /// <summary>
        /// Retrieve all topics that match against the given topic set.
        /// </summary>
        /// <param name="topicSet">The set of topics to be searched for.</param>
        /// <returns>The list of topics defining the given set.</returns>
        HashSet<ITopic> GetTopics(TopicSet topicSet);

        /// <summary>
        /// Retrieve all topics that match against the given topic selector.
        /// </summary>
        /// <param name="selector">The selector with which to retrieve topics.</param>
        /// <returns>The list of matching topics</returns>
        HashSet<ITopic> GetTopics(TopicSelector selector);

        /// <summary>
        /// Removes this topic tree node and all its children.
        /// </summary>
        void Remove();

        /// <summary>
        /// Name of this level only, unlike the full topic name.
        /// </summary>
        string NodeName { get; }

        ITopicTreeNode Parent { get; }

        /// <summary>
        /// IsRoot and Root identify the top of the tree. Level gives the node's depth.
        /// </summary>
        bool IsRoot { get; }

        ITopicTree Root { get; }

        int Level { get; }

        /// <summary>
        /// Auto-subscribe setting for this node, settable by callers.
        /// </summary>
        bool IsAutoSubscribe { get; set; }

        /// <summary>
        /// An int hash exposed as a property, separate from GetHashCode.
        /// </summary>
        int Hashcode { get; }
    }
}
