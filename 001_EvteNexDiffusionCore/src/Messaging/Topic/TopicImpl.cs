namespace EvteNex.DiffusionCore.Messaging.Topic
{
    using System.Collections.Generic;
    using System;
    using EvteNex.DiffusionCore.Exceptions;
    using EvteNex.DiffusionCore.Logging;
    /// <summary>
    /// Base for concrete topics: validates the node name, links topic data back to the topic, and
    /// registers itself with its parent node and the tree root during construction.
    /// </summary>
    public abstract class TopicImpl : TopicTreeNodeImpl, ITopic
    {

        private readonly TopicDataImpl theTopicData;

        /// <summary>
        ///     Topic's reference if supplied, otherwise null.
        /// </summary>
        private string theReference ;

        public abstract ITopicProvider TopicProvider { get; }

        
        public abstract bool HasSubscribers();

        public int CurrentNumberOfSubscribers
        {
            get { return Clients.Count; }
        }

        public abstract List<IClient> Clients { get; }

        public string Name
        {
            get
            {
                return GetHierarchicName();
            }
        }

        public ITopic AddTopic(string topicName)
        {
            return TopicProvider.AddTopic(topicName, this);
        }

        public ITopic AddTopic(string topicName, ITopicData data)
        {
            return TopicProvider.AddTopic(topicName, this, data);
        }

        public bool HasData
        {
            get
            {
                return theTopicData != null;
            }
        }

        public ITopicData Data
        {
            get
            {
                return theTopicData;
            }
        }

        /// <summary>
        /// Falls back to the hierarchic name when no reference was supplied, so an empty string
        /// behaves the same as null here.
        /// </summary>
        public string Reference
        {
            get
            {
                if ( !string.IsNullOrEmpty(theReference) )
                {
                    return theReference;
                }
                return Name;
            }
            set
            {
                theReference = value;
            }
        }

        /// <summary>
        /// Swaps the attachment under the topic's lock and hands back the previous value, so two
        /// concurrent callers each receive a distinct old value.
        /// </summary>
        public object Attach(object attachment)
        {
            lock ( this )
            {
                object old = Attachment;
                Attachment = attachment;
                return old;
            }
        }

        public object Attachment { get; private set; }

        public TopicStatisticsImpl Statistics{get; set;}

        /// <summary>
        /// Creates a load message for the topic.
        /// </summary>
        /// <returns>The load message for the topic.</returns>
        public ITopicMessage CreateLoadMessage()
        {
            return MessageFactory.CreateLoadMessage(Name, 0);
        }

        /// <summary>
        /// Creates a load message for the topic
        /// </summary>
        /// <param name="capacity">the size of the load message</param>
        /// <returns>The load message for the topic.</returns>
        public ITopicMessage CreateLoadMessage(int capacity)
        {
            
            if ( TopicProvider.IsTopicAliasing )
            {
                TopicAliasing.MapTopicAlias(Name);
            }
            return new TopicLoadMessage(Name, capacity);
        }



        /// <summary>
        /// Creates a delta message for the topic with the specified body capacity.
        /// </summary>
        /// <param name="capacity">the specified body capacity</param>
        /// <returns>The delta message for the topic with the specified body capacity.</returns>
        public ITopicMessage CreateDeltaMessage(int capacity)
        {
            return new DeltaMessage(Name, capacity, null, true);
        }

        /// <summary>
        /// Creates a delta message for this topic.
        /// </summary>
        /// <returns>The delta message for this topic.</returns>
        public ITopicMessage CreateDeltaMessage()
        {
            return MessageFactory.CreateDeltaMessage(Name, 0);
        }

        /// <summary>
        /// Publishes the message using the TopicProvider.
        /// </summary>
        /// <param name="message">the topic message</param>
        public void PublishMessage(ITopicMessage message)
        {
            TopicProvider.PublishMessage(message);
        }

        /// <summary>
        ///     Subscribes clients to the topic
        /// </summary>
        /// <param name="force">force subscriptions if true</param>
        public void SubscribeClients(bool force)
        {
            TopicProvider.SubscribeClients(this, force);
        }

        /// <summary>
        /// Gets the level of the topic in the hierarchy, one below its parent.
        /// </summary>
        /// <returns>the level of the topic in the hierarchy.</returns>
        public override int Level
        {
            get
            {
                return Parent.Level + 1;
            }
        }

        protected void StopTopic()
        {
            Statistics.StopTiming();
        }


        protected void LogSubscriberAdded()
        {
            Statistics.SubscriberAdded();
        }

        /// <summary>
        /// Logs outbound message.
        /// </summary>
        /// <param name="message">Message that is to be sent</param>
        /// <param name="numberOfTimesSent">Number of times a message is sent</param>
        public void LogOutboundMessage(ITopicMessage message, int numberOfTimesSent)
        {
            Statistics.LogOutboundMessage(message, numberOfTimesSent);
        }

        /// <summary>
        ///     Removes this topic and its subordinate topics from its containing topic tree.
        ///     All topics are detached from the topic tree.
        /// </summary>
        public override void Remove()
        {
            StopTopic();
            // Captured early because the hierarchic name is used after the node has been unlinked
            // by the base removal.
            var topicName = Name;
            // Remove descendants references first
            foreach (ITopic descendant in GetTopics())
            {
                
                // Remove the descendant from the registry
                descendant.Remove();
            }           

            // Remove self reference
            Attachment = null;
            // A failure while clearing the data's back reference is only logged, so the topic is
            // still removed from the tree.
            if ( theTopicData != null )
            {
                try
                {
                    // Release any references
                    theTopicData.Topic = null;
                }
                catch ( System.Exception e )
                {
                    LogService.Error(e.Message);
                }
            }
            // Remove from its topic tree
            ((TopicTreeImpl)GetRoot() ).DeleteTopic(topicName);
            base.Remove();
        }

        /// <summary>
        /// Appends the reference only when one was set; null and empty differ here, unlike in
        /// Reference.
        /// </summary>
        public override string ToString()
        {
            if ( theReference != null )
            {
                return GetHierarchicName() + ":" + theReference;
            }
            return GetHierarchicName();
        }

        protected TopicImpl(string name, TopicTreeNodeImpl parent, TopicDetails details)
            : base(name, parent)
        {


            if (name == null)
            {
                throw new TopicInvalidException("Null topic name.");
            }

            // Surrounding whitespace is ignored for validation, so a name of only spaces is
            // rejected as empty.
            var trimmedName = name.Trim();
            if (trimmedName.Length == 0)
            {
                throw new TopicInvalidException("No topic name supplied.");
            }
            // Each node holds one path segment; the delimiter would make the hierarchic name
            // ambiguous.
            if (trimmedName.IndexOf(TopicTreeNodeBase.nameDelimiter) != -1)
            {
                throw new TopicInvalidException("'/' not allowed in topic node name.");
            }
            if (parent == null)
            {
                throw new TopicInvalidException("No parent topic tree node supplied.");
            }


           // Statistics exist before any data or registration, since Remove and logging call into
           // them unconditionally.
           Statistics = new TopicStatisticsImpl();
            if (details != null)
            {
                theTopicData = (TopicDataImpl)details.Data;

                if ( theTopicData != null )
                {
                    try
                    {
                        // The data is bound to this topic; any failure aborts construction before
                        // the topic is added to the tree.
                        theTopicData.Topic = this;
                    }
                    catch ( System.Exception ex )
                    {
                        throw new DiffusionAPIException("Unable to initialise topic data: " + ex.Message);
                    }
                }
                Reference = details.Reference;

                Attachment = details.Attachment;
            }
            // Registration comes last, so a topic that fails validation is never visible to its
            // parent or the root registry.
            parent.AddChild(this);
            ((TopicTreeImpl)GetRoot()).PutTopic(this);
        }

    }
}
