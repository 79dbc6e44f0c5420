/*
 * Extends IDataMessage with topic addressing, message-kind flags and acknowledgement state.
 * TopicName holds the target, and IsFor and IsForTopic test it against a pattern or an exact name.
 * IsTopicLoad, IsDelta, IsFetchReply and the later Is flags classify the message. The ack members
 * work as a group: SetAckRequired returns a string, AckRequired and AckId hold the request, and
 * PendingAckId, IsAckPending and AckTimeout track the outstanding acknowledgement.
 */
using System;
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    /// This interface extends the <see cref="IDataMessage"/> in order to provide capability of topic-based messaging between clients and servers.
    /// </summary>
    public interface ITopicMessage : IDataMessage
    {
        string TopicName { get; }

        bool IsFor(string topicPattern);

        bool IsForTopic (string topicName);

        bool IsTopicLoad { get; }

        bool IsFetchReply { get; }

        bool IsDelta { get; }

        /// <summary>
        /// Every fragmentation member here is marked obsolete with no replacement, and because the
        /// error flag is false, using one only raises a compiler warning.
        /// </summary>
        [Obsolete("This property will be removed in future versions. There is no replacement available.", false)]
        bool IsFragment { get; set; }

        [Obsolete("This property will be removed in future versions. There is no replacement available.", false)]
        bool HasBeenFragmented { get; }

        [Obsolete("This property will be removed in future versions. There is no replacement available.", false)]
        bool RequiresFragmentation { get; }

        [Obsolete("This peroperty will be removed in future versions. There is no replacement available.", false)]
        List<ITopicMessage> Fragments { get; set; }

        [Obsolete("This property will be removed in future versions. There is no replacement available.", false)]
        int FragmentSize { get; set; }
        
        [Obsolete("This property will be removed in future versions. There is no replacement available.", false)]
        FragmentedMessageLifecycle FragmentedMessageLifecycle { get; set; }

        /// <summary>
        /// Duplicate returns the concrete TopicMessageImpl type rather than the interface.
        /// </summary>
        TopicMessageImpl Duplicate ();

        string SetAckRequired();

        bool AckRequired { get; set; }

        string AckId { get; set; }

        bool IsAckPending { get; }

        string PendingAckId { get; set; }

        long AckTimeout { get; set; }

        bool IsCommand { get; }

        bool IsServiceLoad { get; }

        bool IsPagedLoad { get; }

        bool IsTopicNotifyLoad { get; }
    }
}
