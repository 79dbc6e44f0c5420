using System;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging.Fragmentation
{
    /// <summary>
    /// Definition of the helper base functionality used in fragmented messages.
    /// </summary>
    internal class FragmentedMessageHelper
    {
        /// <summary>
        /// Gets or sets the correlation id.
        /// </summary>
        /// <value>The correlation id.</value>
        public string CorrelationId { get; set; }

        /// <summary>
        /// Gets or sets the part number.
        /// </summary>
        /// <value>The part number.</value>
        public int PartNumber { get; set; }

        /// <summary>
        /// Gets or sets the total number of parts.
        /// </summary>
        /// <value>The total parts.</value>
        public int TotalParts { get; set; }

        /// <summary>
        /// Gets or sets the size of the body.
        /// </summary>
        /// <value>The size of the body.</value>
        public int BodySize { get; set; }

        /// <summary>
        /// Gets or sets the type of the standard message.
        /// </summary>
        /// <value>The type of the standard message.</value>
        public DiffusionMessageType StandardMessageType { get; set; }

        /// <summary>
        /// Gets or sets the type of the fragmented message.
        /// </summary>
        /// <value>The type of the fragmented message.</value>
        public DiffusionMessageType FragmentedMessageType { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FragmentedMessageHelper"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public FragmentedMessageHelper(ITopicMessage message)
        {
            // Header 0 carries the correlation id; header 1 carries the part number, optionally
            // followed by "/total".
            CorrelationId = message.GetHeader(0);

            string part = message.GetHeader(1);
            // A part header without '/' means the total part count is not known for this fragment.
            int index = part.IndexOf('/');

            if (index == -1)
            {
                // Convert.ToInt32 throws FormatException on a non-numeric part header, so a
                // malformed header fails construction.
                PartNumber = Convert.ToInt32(part);
                // -1 marks an unknown total; BodySize below depends on this sentinel.
                TotalParts = -1;
            }
            else
            {
                // For "3/10" the part number is 3 and the total is 10.
                PartNumber = Convert.ToInt32(part.Substring(0, index));
                TotalParts = Convert.ToInt32(part.Substring(index + 1));
            }

            if (TotalParts != -1)
            {
                // Header 2 is read only when a total is present, so a fragment header without '/'
                // needs only two headers.
                BodySize = Convert.ToInt32(message.Headers[2]);
            }
            else
            {
                BodySize = -1;
            }

            // Message types are set only for TopicMessageImpl; for other implementations both stay
            // at the enum's default value.
            var fragmentedMessage = message as TopicMessageImpl;

            if (fragmentedMessage != null)
            {
                StandardMessageType = GetStandardMessageType(fragmentedMessage.MessageType);
                FragmentedMessageType = GetFragmentedMessageType(fragmentedMessage.MessageType);
            }
        }

        /// <summary>
        /// Gets the fragmented type of the message from a standard message type.
        /// </summary>
        /// <param name="baseType">Type of the base.</param>
        /// <returns></returns>
        public static DiffusionMessageType GetFragmentedMessageType(DiffusionMessageType baseType)
        {
            // Bit 64 is the fragmented flag, so setting it maps a standard type to its fragmented
            // form; applying it twice gives the same result.
            return (DiffusionMessageType)(byte)((byte)baseType | 64);
        }

        /// <summary>
        /// Gets the type of the standard message from a fragmented message type.
        /// </summary>
        /// <param name="fragmentedType">Type of the fragmented.</param>
        /// <returns></returns>
        public static DiffusionMessageType GetStandardMessageType(DiffusionMessageType fragmentedType)
        {
            // 191 is every bit except 64, so this clears only the fragmented flag and leaves a
            // standard type unchanged.
            return (DiffusionMessageType)(byte)((byte)fragmentedType & 191);
        }

        /// <summary>
        /// Determines whether a message type is a fragmented message type or not.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>
        ///   <c>true</c> if is fragmented type the specified type; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFragmentedType(DiffusionMessageType type)
        {
            // True whenever bit 64 is set, whatever the other bits are.
            return (byte)((byte)type & 64) == 64;
        }

        /// <summary>
        /// Returns the correlation id of a topic message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        public static string GetCorrelationId(ITopicMessage message)
        {
            // Reads the same header as the constructor's CorrelationId but without building the
            // helper, so header 1 is not parsed.
            return message.Headers[0];
        }
    }
}
