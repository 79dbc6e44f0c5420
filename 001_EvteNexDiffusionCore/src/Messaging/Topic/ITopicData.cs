namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    /// Current state of a topic's data. Changes are grouped between StartUpdate and EndUpdate.
    /// </summary>
    public interface ITopicData
    {
        /// <summary>
        /// Both DefaultLockTimeout and LockTimeout exist, as separate settings.
        /// </summary>
        int DefaultLockTimeout { get; set; }

        TopicDataType Type { get; set; }

        ITopic Topic { get; set; }

        /// <summary>
        /// Sets up the data from a message.
        /// </summary>
        void Initialise (ITopicMessage message);

        /// <summary>
        /// StartUpdate begins a session of changes. EndUpdate ends it and AbortUpdate stops it.
        /// </summary>
        void StartUpdate();

        void EndUpdate();

        /// <summary>
        /// Stop updating the representation of the topic data, but does not cancel any changes to the view of the data that have already been made while updating.
        /// </summary>
        /// <seealso cref="ITopicData.StartUpdate"/>
        /// <seealso cref="ITopicData.EndUpdate"/>
        void AbortUpdate();
        
        /// <summary>
        /// Update the representation and record the changes in a delta-message.
        /// The deltaMessage is a message that will represent all the changes made in this update session.
        /// This data object determines the type of the topic data represented by this message and will
        /// attempt to convert it before processing it for output. For example, if this data object
        /// represents JSON data and the input message represents a simple string value, the
        /// conversion will take place. However, if the message represents some other data type such as
        /// a BinaryData type, the conversion will not possible, and an exception will be raised.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        bool Update(ITopicMessage message);

        /// <summary>
        /// Updates the data and also publishes the change, unlike Update.
        /// </summary>
        bool UpdateAndPublish(ITopicMessage message);

        /// <summary>
        /// A message carrying the full current state.
        /// </summary>
        ITopicMessage GetLoadMessage();

        /// <summary>
        /// Changes recorded in the update session go into a delta message. The Ack variant produces
        /// a delta that requires acknowledgement.
        /// </summary>
        ITopicMessage GenerateDeltaMessage(params string[]headers);

        ITopicMessage GenerateAckDeltaMessage(params string[] headers);

        /// <summary>
        /// Whether changes are held that have not yet been emitted.
        /// </summary>
        bool HasChanges { get; set; }

        void PublishMessage(ITopicMessage message);

        void PublishExclusiveMessage(ITopicMessage message, ITopicClient client);

        int LockTimeout { get; set; }

        string[] LoadHeaders { get; set; }

        /// <summary>
        /// Whether load messages require acknowledgement.
        /// </summary>
        bool LoadAckRequired { get; set; }

        /// <summary>
        /// Add and remove return bool, so callers can tell whether the listener set changed.
        /// </summary>
        bool AddListener (ITopicDataListener listener);

        bool RemoveListener (ITopicDataListener listener);

    }
}
