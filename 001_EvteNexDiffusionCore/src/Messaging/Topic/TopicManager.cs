/*
 * Keeps a registry of topics keyed by hierarchic name alongside the topic tree. Adding a topic
 * creates any missing intermediate topics, and removing one takes its descendants with it. The
 * concrete topic type comes from the subclass through CreateTopic, and each new topic copies its
 * parent's auto-subscribe setting. Topic loaders are held under parsed selectors: a lookup takes
 * the first matching selector, and results are cached per name until a loader is added or removed.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EvteNex.DiffusionCore.Exceptions;
    public abstract class TopicManager
    {
        /// <summary>
        /// Hierarchic name to topic. Written by NewTopic and emptied through RemoveTopic and
        /// DeleteTopic.
        /// </summary>
        private Dictionary<string, TopicImpl> theTopics = new Dictionary<string, TopicImpl>();
        private LinkedHashMap<TopicSelector, ITopicLoader> theTopicLoaders = new LinkedHashMap<TopicSelector, ITopicLoader>();
        /// <summary>
        /// Per-name results of loader lookups. Setting the field to null invalidates it, so readers
        /// copy the field before testing it.
        /// </summary>
        private Dictionary<string, ITopicLoader> theTopicLoaderCache = new Dictionary<string, ITopicLoader>();
        private TopicTreeImpl theTopicTree;

        /// <summary>
        /// The tree must be a TopicTreeImpl; any other ITopicTree makes the cast throw
        /// InvalidCastException.
        /// </summary>
        protected TopicManager(ITopicTree topicTree)
        {
            if (topicTree == null)
            {
                throw new ArgumentNullException("Null topic tree.");
            }
            theTopicTree = (TopicTreeImpl) topicTree;
        }

        protected abstract  TopicImpl CreateTopic(string topic, TopicTreeNodeImpl parent, TopicDetails details);

        public bool HasTopicLoaders { get; set; }

        public ITopicTree GetTopicTree()
        {
            return theTopicTree;
        }

        /// <summary>
        /// For "a/b/c" with a null parent, or one that is not a TopicTreeNodeImpl, the tree root is
        /// used. "a" and "b" are found or created with no details, and "c" is created with the
        /// given details. Every segment is validated before any node is made, so an invalid segment
        /// adds nothing.
        /// </summary>
        public ITopic AddTopic(string name, ITopicTreeNode parent, TopicDetails details)
        {
            if (name == null)
            {
                throw new TopicInvalidException("Null topic name.");
            }
            TopicTreeNodeImpl treeNode = parent as TopicTreeNodeImpl ?? theTopicTree;
            string[] hierarchy = name.Split(TopicTreeNodeBase.nameDelimiter.ToCharArray());

            foreach (var segment in hierarchy)
            {
                if (!TopicSelector.IsValidTopicNodeName(segment))
                {
                    throw new TopicInvalidException("Invalid topic node name: " + segment);
                }
            }

            lock ( theTopics )
            {
                for (int i = 0; i < hierarchy.Length - 1; i++)
                {
                    string nodeName = hierarchy[i].Trim();
                    // An existing child is reused only when it is a TopicImpl; otherwise a new
                    // intermediate topic is created with no details.
                    treeNode = treeNode.GetTopic(nodeName) as TopicImpl ?? NewTopic(nodeName, treeNode, null);
                }
                string leafNodeName = hierarchy[hierarchy.Length - 1];
                return NewTopic(leafNodeName, treeNode, details);
            }
        }

        /// <summary>
        /// A null set does nothing. A validation failure, whether returned or thrown, surfaces as
        /// TopicInvalidException before any topic is added.
        /// </summary>
        public void AddTopics(TopicSet topics, ITopicTreeNode parent)
        {
            if (topics != null)
            {
                try
                {
                    if (!topics.Validate(false))
                    {
                        throw new TopicInvalidException("One or more topic names are invalid");
                    }
                }
                catch (Exception e)
                {
                    throw new TopicInvalidException("One or more topic names are invalid", e);
                }
                foreach (string topicName in topics)
                {
                    AddTopic(topicName, parent, null);
                }
            }
        }
      

        /// <summary>
        /// Uses the dictionary indexer, so an unknown name throws KeyNotFoundException rather than
        /// returning null.
        /// </summary>
        public ITopic GetTopic(string topicName)
        {
            return theTopics[topicName];
        }

        public List<ITopic> GetTopics()
        {
            // Defensive copy
            return new List<ITopic>(theTopics.Values.Cast<ITopic>());
        }

        public int GetNumberOfTopics()
        {
            return theTopics.Count;
        }

        /// <summary>
        /// Returns false for a null or unknown name; otherwise removal cascades through the topic's
        /// descendants, which leave this registry with it.
        /// </summary>
        public bool RemoveTopic(string topicName)
        {
            TopicImpl topic;
            if (topicName == null || !theTopics.TryGetValue(topicName, out topic) || topic == null)
            {
                return false;
            }

            // Each topic that GetAllTopics returns leaves the registry first, then the topic
            // itself does, before Remove detaches the subtree.
            foreach (ITopic descendant in topic.GetAllTopics())
            {
                DeleteTopic(descendant.Name);
            }
            DeleteTopic(topicName);
            topic.Remove();
            return true;
        }

        public void DeleteTopic(string hierarchicName)
        {
            if (!string.IsNullOrEmpty(hierarchicName))
            {
                theTopics.Remove(hierarchicName);
            }
        }

        public TopicSet RemoveTopics(TopicSet topics)
        {
            TopicSet removedTopics = new TopicSet();
            if (topics != null)
            {
                foreach (string topicName in topics)
                {
                    if (RemoveTopic(topicName))
                    {
                        removedTopics.Add(topicName);
                    }
                }
            }
            return removedTopics;
        }

        /// <summary>
        /// Removes every top-level topic, and so every topic below them.
        /// </summary>
        public void RemoveAllTopics()
        {
            // RemoveTopic on each top-level topic cascades to everything beneath it.
            foreach (ITopic topic in theTopicTree.GetTopics())
            {
                RemoveTopic(topic.Name);
            }
        }

        /// <summary>
        ///     Adds a topic loader for the specified topic or topic pattern.
        /// </summary>
        /// <param name="topicLoader">
        ///     the topic loader implementation.
        /// </param>
        /// <param name="topicPattern">the topic name, partial topic name or topic pattern.</param>
        public void AddTopicLoader(ITopicLoader topicLoader, string topicPattern)
        {
            // Parsing happens outside the lock. The whole cache is dropped because the new
            // selector may match names cached with another loader or with none.
            TopicSelector selector = TopicSelector.Parse(topicPattern);
            lock ( this )
            {
                theTopicLoaders.Add(selector, topicLoader);
                theTopicLoaderCache = null;
                HasTopicLoaders = true;
            }
        }

        public bool RemoveTopicLoader(ITopicLoader topicLoader)
        {
            lock ( this  )
            {
                // Only the first entry holding this same loader instance is removed. The method
                // returns at once, so enumeration of Keys does not continue after the map changes.
                foreach ( TopicSelector key in theTopicLoaders.Keys )
                {
                    ITopicLoader loader = theTopicLoaders[key];
                    if ( ReferenceEquals(loader, topicLoader) )
                    {
                        theTopicLoaderCache = null;
                        theTopicLoaders.Remove(key);
                        return true;
                    }
                }
            }
            return false;
        }

        public ITopicLoader GetTopicLoader(string topicName)
        {
            // The field is read once into a local because AddTopicLoader and RemoveTopicLoader can
            // set it to null between the check and the read.
            var copy = theTopicLoaderCache;
            if (copy != null && copy.ContainsKey(topicName))
            {
                return copy[topicName];
            }
            return FindTopicLoader(topicName);
        }

        /// <summary>
        /// Selectors are tried in the map's enumeration order, and the first match wins; with no
        /// match the result is null.
        /// </summary>
        public ITopicLoader FindTopicLoader(string topicName)
        {
            lock ( this )
            {
                foreach (TopicSelector key in theTopicLoaders.Keys)
                {
                    if (key.Matches(topicName))
                    {
                        var topicLoader = theTopicLoaders[key];
                        CacheTopicLoader(topicName, topicLoader);
                        return topicLoader;
                    }
                }
                // No selector matched, so null is handed to the cache as the result for this name.
                CacheTopicLoader(topicName, null);
                return null;
            }
        }

        private void CacheTopicLoader(string topicName, ITopicLoader loader)
        {
            var copy = theTopicLoaderCache;
            if (copy == null)
            {
                copy = theTopicLoaderCache = new Dictionary<string, ITopicLoader>();
                copy.Add(topicName, loader);
            }
        }

        /// <summary>
        /// Registers the created topic under its hierarchic Name. A child of an auto-subscribe node
        /// is auto-subscribe too and immediately subscribes clients without forcing.
        /// </summary>
        private TopicImpl NewTopic(string topicName, TopicTreeNodeImpl parentNode, TopicDetails details)
        {
            var topic = CreateTopic(topicName, parentNode, details);
            theTopics.Add(topic.Name, topic);
            topic.IsAutoSubscribe = parentNode.IsAutoSubscribe;
            if (topic.IsAutoSubscribe)
            {
                topic.SubscribeClients(false);
            }
            return topic;
        }
    }
}
