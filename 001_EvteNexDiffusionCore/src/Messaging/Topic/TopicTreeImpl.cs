#region

using EvteNex.DiffusionCore.Logging;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    ///   Class for the "root" of the topic tree.
    /// </summary>
    public class TopicTreeImpl : TopicTreeNodeImpl, ITopicTree {
        /// <summary>
        /// Topics are keyed by their full name.
        /// </summary>
        GenericOrderedDictionary<string, TopicImpl> Topics { get; set; }

        public TopicTreeImpl()
            : base("ROOT", null)
        {
            Topics = new GenericOrderedDictionary<string, TopicImpl>();
        }

        public override ITopicTree GetRoot()
        {
            return this;
        }

        /// <value>  The root node. </value>
        public override bool IsRoot
        {
            get { return true; }
        }

        /// <summary>
        ///   Gets a reference to a topic with the specified name.
        /// </summary>
        /// <param name="name"> Name of the topic being searched for </param>
        /// <returns> <see cref="ITopic" /> instance for the topic if present <see langword="null" /> if the topic cannot be located using the supplied name </returns>
        public override ITopic GetTopic(string name)
        {
            // Returns null when no topic has this name. Lookup exceptions are logged and also give
            // null.
            TopicImpl topicImpl = null;
            try
            {
                Topics.TryGetValue(name, out topicImpl);
            }
            catch (System.Exception)
            {
                LogService.Error("Unable to locate topic called: " + name);
            }
            return topicImpl;
        }

        public override ITopicTree Root
        {
            get { return GetRoot(); }
        }

        public override int Level
        {
            // The root sits at level 0.
            get { return 0; }
        }

        public void PutTopic(TopicImpl topic)
        {
            Topics.Add(topic.Name, topic);
        }

        public void DeleteTopic(string name)
        {
            Topics.Remove(name);
        }

        public void Clear()
        {
            Topics.Clear();
        }
    }
}
