namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>A container for transporting topic data between repository layer, provider layer and the topic tree.</summary>
    public class TopicDetails
    {
        /// <summary>Used when topic data is exposed via the repository. It is the repository unique reference for a topic. This is null before it is generated.</summary>
        /// <returns>The topic reference.</returns>        
        public string Reference { get; set; }

        /// <summary>Topic data.</summary>
        /// <returns>Topic data.</returns>
        public ITopicData Data { get; set; }

        /// <summary>Contains additional information that is prefixed to all calls from the client.</summary>
        /// <returns>Topic attachment details.</returns>
        public object Attachment { get; set; }

        /// <summary>Constructs a new topic details object with the given reference and topic data.</summary>
        /// <param name="reference">Topic repository reference.</param>
        /// <param name="data">Topic data.</param>
        public TopicDetails(string reference, ITopicData data)
        {
            // Reference may be null until the repository generates one.
            Reference = reference;
            Data = data;
        }

        /// <summary>Constructs a new topic details object with the given topic data.</summary>
        /// <param name="data">Topic data.</param>
        public TopicDetails(ITopicData data)
        {
            // Reference stays null here until the repository assigns one.
            Data = data;
        }
    }
}
