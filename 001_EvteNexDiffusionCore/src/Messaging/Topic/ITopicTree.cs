namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    /// This interface represents the top level of the topic tree.
    /// </summary>
    public interface ITopicTree : ITopicTreeNode
    {
        /// <summary>
        /// Looks up a topic by name from the top of the tree.
        /// </summary>
        ITopic GetTopic(string name);
    }
}
