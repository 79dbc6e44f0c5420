using System;
using System.Collections.Generic;
using System.Globalization;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Interfaces;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.MessageHandling;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Message base class
    /// </summary>
    [Serializable]
	public abstract class MessageBase : IMessageBase, IMessageComparable, IComparable<IMessageBase>
	{
        /// <summary>Message Delimiter (byte)</summary>
	    public static byte MESSAGE_DELIMITER = 0x00;

        /// <summary>Message Delimiter (char)</summary>
        public static char MESSAGE_DELIMITER_CHAR = '\0';

        /// <summary>Record Delimiter (byte)</summary>
	    public static byte RECORD_DELIMITER = 0x01;

        /// <summary>Record Delimiter (char)</summary>
        public static char RECORD_DELIMITER_CHAR = (char)1;

        /// <summary>Field Delimiter (byte)</summary>
	    public static byte FIELD_DELIMITER = 0x02;

        /// <summary>Field Delimiter (char)</summary>
        public static char FIELD_DELIMITER_CHAR = (char)2;

        /// <summary>Message Separator (byte)</summary>
	    public static byte MESSAGE_SEPARATOR = 0x08;

        /// <summary>Message Separator (char)</summary>
        public static char MESSAGE_SEPARATOR_CHAR = (char)8;

        /// <summary>EMPTY Field (char)</summary>
        public static char EMPTY_FIELD_CHAR = (char)3;

        /// <summary>EMPTY Field (string)</summary>
        public static string EMPTY_FIELD_STRING = EMPTY_FIELD_CHAR.ToString(CultureInfo.InvariantCulture);

        /// <summary>List Delimiter (byte)</summary>
        public static byte LIST_DELIMITER = 6;

        /// <summary>List Delimiter (char)</summary>
        public static char LIST_DELIMITER_CHAR = (char)(LIST_DELIMITER);

        /// <summary>List Delimiter (string)</summary>
        public static string LIST_DELIMITER_STRING = LIST_DELIMITER_CHAR.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// True if this is a ping sent by the server.
        /// </summary>
        public abstract bool IsServerPingMessage();

        public abstract bool IsCredentialsRejectedMessage();

        public abstract bool IsCredentialsMessage();

        /// <summary>
        /// Returns true if this is a topic message, as sent client to server or server to client.
        /// False if is a topic control message, as sent client to server.
        /// With respect to Rev1.5 interface.
        /// </summary>
        /// <returns>boolean</returns>
        public abstract bool IsTopicMessage();

        public abstract bool IsClientTopicMessage();

        public abstract bool IsPingMessage();

        public abstract bool IsAbortNotification();

        /// <summary>
        /// True if this is an acknowledgement message.
        /// </summary>
        public abstract bool IsAckMessage();

        public abstract bool IsFetchRequest();

        public abstract bool IsTopicStatus();

        /// <summary>
        /// If this message is a cancel fragments message for a rolling datatype.
        /// </summary>
        /// <remarks>This method has been deprecated. As of Diffusion 4.6, CancelFragments messages are deprecated.</remarks>
        /// <returns>boolean</returns>
        [Obsolete("This method will be removed in future versions. There is no replacement available.")]
        public abstract bool IsCancelFragments();

        /// <summary>
        /// Timestamp for when the message (for sending) was created.         
        /// </summary>
        /// <remarks>
        /// This is the time the first message action is applied at the DataEventDistributor, this may not be the same value as what is obtained
        /// from the message itself, since the message may have been involved in a merge which would not not update its timestamp then.
        /// But subsequent operations applied at that stage would use the real timestamp.
        /// <para>
        /// In an expedited message set, this will be the timestamp of the last message sent in the set.
        /// Since some messages may be involved in a merge before they reach us, the timestamp will be null. In such cases
        /// it is up to the receiving application to set the timestamp according to its needs.
        /// For example, the timestamp of when the message was first received may be used.
        /// </para>
        /// </remarks>
        public abstract Int64 Timestamp {get; set;}

        /// <summary>
        /// Is this message locked for changing
        /// </summary>
        public abstract bool IsLocked {get; set;}

        /// <summary>
        /// Set the user headers on this message. The headers must be a record.
        /// </summary>
        /// <param name="headers">List of header strings</param>
        /// <exception cref="DiffusionMessageException"></exception>
        public abstract void SetHeaders(params string[] headers);

        /// <summary>
        /// Set the user headers on this message. The headers must be a record.
        /// </summary>
        /// <param name="headers">List of header strings</param>
        /// <exception cref="DiffusionMessageException"></exception>
        public abstract void SetHeaders(List<string> headers);

        /// <summary>
        /// Property wrapper of GetHeaders()
        /// </summary>
        public abstract List<string> Headers { get; }

        /// <summary>
        /// Get the user headers on this message. The headers must be a record.
        /// </summary>
        /// <returns>List of header strings</returns>
        public abstract List<string> GetHeaders();

        /// <summary>
        /// Get a particular user header.
        /// </summary>
        /// <param name="index">Index (0 based) of field</param>
        /// <returns>Field text</returns>
        public abstract string GetHeader(int index);

	    /// <summary>
        /// Get the capacity of the message. For certain messages, the capacity will have special meaning.
        /// </summary>
        /// <returns>The capacity of the message.</returns>
        public abstract int Capacity();

        /// <summary>
        /// <para>Acks are required on a given message when the client has registered for ack on it.</para>
        /// <para>
        /// Specifically, a message needs to be acked if subscribed as CHART_S with ack=true and the message is a data message.
        /// TopicStatus messages are not data messages and as such are not subject to ack.
        /// </para>
        /// </summary>
        /// <returns>True if an acknowledgement is required</returns>
	    public virtual bool IsAckRequired()
	    {
	        // Base messages never ask for acknowledgement; subclasses that support acks override
	        // this.
	        return false;
	    }

        /// <summary>
        /// Size of the message; the base reports 0 and subclasses may override.
        /// </summary>
        public virtual int Size()
        {
            return 0;
        }

        /// <summary>
        /// Compare this message to another message 
        /// </summary>
        /// <param name="message">message to compare against</param>
        /// <returns>return a postive number if this message greater than the the other</returns>
        public abstract int CompareTo(IMessageBase message);

        /// <summary>
        /// Compare this message to another message with a specific comparator
        /// </summary>
        /// <param name="message">message to compare against</param>
        /// <param name="comparator">used to compare messages</param>
        /// <returns>return a postive number if this message greater than the the other</returns>
        public abstract int CompareTo(IMessageBase message, MessageComparator comparator);
	}
}
