using System;

namespace EvteNex.DiffusionCore.Messaging.Services
{
    /// <summary>
    /// Builds outbound messages from the send and receive service arguments. Message text in the
    /// container, when non-empty, takes precedence over the message text in the arguments.
    /// </summary>
    public static class MessageFactoryHelper
    {
        /// <summary>
        /// Create a delta message and populate it with custom fields from the
        /// SendService
        /// </summary>
        /// <param name="mac">Custom fields values</param>
        /// <returns> A populated delta message</returns>
        public static Topic.ITopicMessage CreateDeltaMessage(MessageArgsContainer mac)
        {
            // The topic name comes from the custom field text. The message is created with a
            // capacity hint of 0.
            MessageCreatorSendEventArgs args = mac.Args;
            Topic.ITopicMessage deltaMessage = MessageFactory.
                                          CreateDeltaMessage(args.CustomFieldText, 0);
            // The ack timeout is only copied when an ack is required, so it is ignored otherwise.
            if (args.AckRequired)
            {
                deltaMessage.SetAckRequired();
                deltaMessage.AckTimeout = args.AckTimeout;
            }

            // Headers are only set when at least one is present, so an empty list leaves the
            // message without user headers.
            if (args.Headers.Count > 0)
            {
                deltaMessage.SetHeaders(args.Headers.ToArray());
            }

            // An empty or null container text falls back to the argument message text, which is
            // then converted to the internal string format.
            deltaMessage.Put(!String.IsNullOrEmpty(mac.Text) ?
                                                  MessageUtils.StringToInternalFormat(mac.Text) :
                                                  MessageUtils.StringToInternalFormat(
                                                                                   args.MessageText));
            // The encoding enum is narrowed to a byte, so its values must fit in 0 to 255.
            deltaMessage.SetEncoding((byte)args.Encoding);
            return deltaMessage;
        }

        /// <summary>
        /// Create a operational load message and populate it with custom fields from the
        /// SendService
        /// </summary>
        /// <param name="mac">Custom field values</param>
        /// <returns>A populated operational load message</returns>
        public static Topic.ITopicMessage CreateLoadMessage(MessageArgsContainer mac)
        {
            MessageCreatorSendEventArgs args = mac.Args;
            Topic.ITopicMessage loadMessage = MessageFactory.
                                          CreateLoadMessage(args.CustomFieldText, 0);
            if (args.AckRequired)
            {
                loadMessage.SetAckRequired();
                loadMessage.AckTimeout = args.AckTimeout;
            }

            if (args.Headers.Count > 0)
            {
                loadMessage.SetHeaders(args.Headers.ToArray());
            }

            loadMessage.Put(!String.IsNullOrEmpty(mac.Text) ?
                                                  MessageUtils.StringToInternalFormat(mac.Text) :
                                                  MessageUtils.StringToInternalFormat(
                                                                                   args.MessageText));
            loadMessage.SetEncoding((byte)args.Encoding);
            return loadMessage;
        }

        /// <summary>
        /// Create a service topic delta message and populate it with custom fields from the
        /// SendService
        /// </summary>
        /// <param name="mac">Custom fields values</param>
        /// <returns>A populated service topic delta message</returns>
        public static Topic.ITopicMessage CreateServiceTopicDeltaMessage(MessageArgsContainer mac)
        {
            MessageCreatorSendEventArgs args = mac.Args;
            char[] delimiter = { ',' };
            // The custom field text is expected to be comma separated. Only the first part is used
            // as the topic name, but at least two parts are required.
            string[] msgParams = args.CustomFieldText.Split(delimiter);
            // With no comma, for example "topic", there is one part and the method returns null
            // rather than a message.
            if (msgParams.Length > 1)
            {
                Topic.ITopicMessage deltaMessage = MessageFactory.
                                                 CreateDeltaMessage(msgParams[0], 0);
                if (args.AckRequired)
                {
                    deltaMessage.SetAckRequired();
                    deltaMessage.AckTimeout = args.AckTimeout;
                }

                if (args.Headers.Count > 0)
                {
                    deltaMessage.SetHeaders(args.Headers.ToArray());
                }

                deltaMessage.Put(!String.IsNullOrEmpty(mac.Text) ?
                                                      MessageUtils.StringToInternalFormat(mac.Text) :
                                                      MessageUtils.StringToInternalFormat(
                                                                                       args.MessageText));
                deltaMessage.SetEncoding((byte)args.Encoding);
                return deltaMessage;
            }
            // Callers must handle null when the custom field text holds no comma.
            return null;
        }

        /// <summary>
        /// Create a fragmented delta message and populate it with custom fields
        /// from the SendService
        /// </summary>
        /// <param name="mac">Custom fields values</param>
        /// <param name="fragmentSize">The size of the fragments the message
        /// payload will be split into</param>
        /// <returns>A populated fragmented delta message</returns>
        [Obsolete("This method will be removed in future versions. " +
    "There is no replacement available.",false)]
        public static Topic.ITopicMessage CreateFragmentedDeltaMessage(MessageArgsContainer mac,
                                                                      int fragmentSize)
        {
            MessageCreatorSendEventArgs args = mac.Args;

            // The message type is overwritten after construction so that the delta is marked as
            // fragmented.
            Topic.ITopicMessage msg = new DeltaMessage(args.CustomFieldText, fragmentSize);

            ((MessageImpl)msg).MessageType =
                Messaging.Fragmentation.FragmentedMessageHelper.GetFragmentedMessageType(
                    EvteNex.DiffusionCore.Enums.DiffusionMessageType.Delta);

            // The fragment size is set again on the message after it was passed to the
            // constructor.
            msg.FragmentSize = fragmentSize;

            if (args.AckRequired)
            {
                msg.SetAckRequired();
                msg.AckTimeout = args.AckTimeout;
            }

            if (args.Headers.Count > 0)
            {
                msg.SetHeaders(args.Headers.ToArray());
            }

            msg.Put(!String.IsNullOrEmpty(mac.Text) ?
                                                  MessageUtils.StringToInternalFormat(mac.Text) :
                                                  MessageUtils.StringToInternalFormat(
                                                                                   args.MessageText));
            msg.SetEncoding((byte)args.Encoding);
            return msg;
        }

        /// <summary>
        /// Create a fragmented operational load message and populate it with custom
        /// fields from the SendService
        /// </summary>
        /// <param name="mac">Custom fields values</param>
        /// <param name="fragmentSize">The size of the fragments the message
        /// payload will be split into</param>
        /// <returns>A populated fragmented load message</returns>
        [Obsolete("This method will be removed in future versions. " +
    "There is no replacement available.",false)]
        public static Topic.ITopicMessage CreateFragmentedLoadMessage(MessageArgsContainer mac,
                                                                      int fragmentSize)
        {
            MessageCreatorSendEventArgs args = mac.Args;

            // The load message is built directly, rather than through the factory, so its type can
            // be replaced with the fragmented variant.
            Topic.ITopicMessage msg = new Topic.TopicLoadMessage(args.CustomFieldText,
                                                         fragmentSize);

            ((MessageImpl)msg).MessageType =
            Messaging.Fragmentation.FragmentedMessageHelper.GetFragmentedMessageType(
                EvteNex.DiffusionCore.Enums.DiffusionMessageType.Load);

            msg.FragmentSize = fragmentSize;

            if (args.AckRequired)
            {
                msg.SetAckRequired();
                msg.AckTimeout = args.AckTimeout;
            }

            if (args.Headers.Count > 0)
            {
                msg.SetHeaders(args.Headers.ToArray());
            }

            msg.Put(!String.IsNullOrEmpty(mac.Text) ?
                                                  MessageUtils.StringToInternalFormat(mac.Text) :
                                                  MessageUtils.StringToInternalFormat(
                                                                                   args.MessageText));
            msg.SetEncoding((byte)args.Encoding);
            return msg;
        }

        /// <summary>
        /// Create a fetch message and populate it with custom fields
        /// from the ReceiveService
        /// </summary>
        /// <param name="mac">Custom fields values</param>
        /// <returns>A populated fetch message</returns>
        public static FetchMessage CreateFetchMessage(MessageArgsContainer mac)
        {
            MessageCreatorSendEventArgs args = mac.Args;

            // Fetch messages carry only the topic text and headers. Ack settings, body text and
            // encoding are not applied.
            return MessageFactory.CreateFetchMessage(
                args.CustomFieldText, args.Headers);
        }
    }
}
