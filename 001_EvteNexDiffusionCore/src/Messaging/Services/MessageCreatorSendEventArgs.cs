/*
 * Holds the settings for sending messages as plain settable properties, and pairs a piece of text
 * with such a settings object. The constructor copies each argument into one property, with no
 * checks, so values can be read or changed freely after creation.
 */
using System;
using System.Collections.Generic;
using EvteNex.DiffusionCore.Enums;
namespace EvteNex.DiffusionCore.Messaging.Services
{
    public class MessageArgsContainer
    {
        public String Text { get; set; }

        public MessageCreatorSendEventArgs Args { get; set; }

        /// <summary>
        /// Stores both references exactly as given; a null text or args is accepted.
        /// </summary>
        public MessageArgsContainer(String text, MessageCreatorSendEventArgs args)
        {
            Text = text;
            Args = args;
        }
    }

    public class MessageCreatorSendEventArgs:EventArgs
    {
        public List<String> Headers { get; set; }
        public String MessageText { get; set; }
        public String CustomFieldText { get; set; }
        public MessageEncodingType Encoding { get; set; }
        public Int32 MessageType { get; set; }
        public Int32 MessageCount { get; set; }
        public Int32 Threads { get; set; }
        public Boolean AckRequired { get; set; }
        public Int64 AckTimeout { get; set; }

        public Boolean PrefixMessage { get; set; }
        public Int32 MessageFrequency { get; set; }

        /// <summary>
        /// The argument names type and count map to MessageType and MessageCount. Headers keeps the
        /// caller's list reference, so later changes to that list show here.
        /// </summary>
        public MessageCreatorSendEventArgs(List<String> headers, String text, String customFieldText, MessageEncodingType encoding, Int32 type, Int32 count, Int32 threads, Boolean ackRequired, Int64 ackTimeout, Boolean prefixMessage, Int32 messageFrequency)
        {
            Headers = headers;
            MessageText = text;
            CustomFieldText = customFieldText;
            Encoding = encoding;
            MessageType = type;
            MessageCount = count;
            Threads = threads;
            AckRequired = ackRequired;
            AckTimeout = ackTimeout;
            PrefixMessage = prefixMessage;
            MessageFrequency = messageFrequency;
        }
    }
}
