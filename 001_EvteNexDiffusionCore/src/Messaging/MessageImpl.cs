using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Text;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Interfaces;
using EvteNex.DiffusionCore.Logging;

using IOException = System.IO.IOException;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Message implementation
    /// </summary>
    [Serializable]
	public abstract class MessageImpl : MessageBase
	{
        #region Private Properties

        /// <summary>
        /// Static header length shared by all messages, taken from MessageUtils for the current
        /// message length size.
        /// </summary>
        private static int theStaticHeaderLength { get { return MessageUtils.GetStaticHeaderLength(); } }

        private static readonly string FIELD_DELIMITER_STRING = Convert.ToString(FIELD_DELIMITER_CHAR);

        /// <summary>
        /// Starts at the static header length so a message with no headers reports that as its
        /// header length.
        /// </summary>
        private int theHeaderLength = MessageUtils.GetStaticHeaderLength();
        private static readonly MessageComparator DEFAULT_COMPARATOR = new MessageComparator();

        private List<string> theFixedHeaders;

        /// <summary>
        /// User headers of this message
        /// </summary>
        protected List<string> theUserHeaders;

        private bool isHeaderLengthComputed;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor of a topic message input
        /// </summary>
        /// <param name="message">Input topic protocol message</param>
        protected MessageImpl(IExternalMessage message)
        {
            MessageType = message.MessageType;
            UnpackHeaders(message.Headers, message.HeaderTransformer);
        }

        /// <summary>
        /// To construct an empty fetch or subscribe message
        /// </summary>
        /// <param name="type">Message Type</param>
        protected MessageImpl(DiffusionMessageType type)
        {
            MessageType = type;
        }

        /// <summary>
        /// Constructor of a message with the given type and content.
        /// </summary>
        /// <param name="type">type of the message</param>
        /// <param name="buffer">buffer to read from</param>
        /// <param name="headerTransformer">transform headers, if specified</param>
        protected MessageImpl(DiffusionMessageType type, ByteBuffer buffer, IMessageHeaderTransformer headerTransformer)
            : this(type)
        {
            UnpackHeaders(buffer, headerTransformer);
        }

        #endregion

        #region Append Message Contents

        /// <summary>
        /// For internal usage only. No guarantees will be given for future compatibility, robustness and scalability.
        /// 
        /// Returns length of the header of the message.
        /// 
        /// This is useful when the message is to be sent between processes, 
        /// as opposed to between event distributor and event generator.
        /// </summary>
        public int HeaderLength
        {
            // The length is computed lazily because headers may be set after construction; setters
            // clear the flag so the next read recomputes it.
            get
            {
                // It is possible that the datafragment message is constructed and sent without invoking getMessageLength.
                // As the headers may be set after this message is constructed, the header length will not be properly
                // set. So here a flag is used to check if a computation is required.
                if (!isHeaderLengthComputed)
                {
                    SetHeaderLength();
                    isHeaderLengthComputed = true;
                }
                return theHeaderLength;
            }
            set { theHeaderLength = value; }
        }

        /// <summary>
        /// For internal use only. No guarantees will be given for future compatibility,
        /// 'robustness and scalability.
        /// </summary>
        public bool SetMessageLengthOnWrite { get; set; }

        /// <summary>
        /// Returns type of the message
        /// </summary>
        /// <returns>message type</returns>
	    public virtual DiffusionMessageType MessageType
	    {
            get; set; 
        }

        /// <summary>
        /// Set to true if message contains user headers
        /// </summary>
	    public bool HasHeaders
	    {
	        // True when either fixed or user headers exist, not only user headers.
	        get { return theFixedHeaders != null || theUserHeaders != null; }
	    }

        /// <summary>
        /// Set the message priority
        /// </summary>
        /// <param name="value">value of priority</param>
	    public byte Priority { get; set; }

	    private bool isExpedited;

        /// <summary>
        /// Get the flag for whether this message is an expedited message. A false
        /// return value indicates a non-expedited message.
        /// </summary>
        /// <returns>true if this is an expedited message</returns>
        public bool IsExpedited 
        {
            get { return isExpedited; }
            // Setting the flag also overwrites MessageType, so setting it on a non-delta message
            // changes its type to a client delta type.
            set { 
                isExpedited = value;
                MessageType = value ? DiffusionMessageType.ClientDeltaExpedited : DiffusionMessageType.ClientDelta;
            }
        }

        /// <summary>
        /// To get the fixed headers of this message
        /// </summary>
        /// <returns>List of fixed headers.</returns>
        public List<string> FixedHeaders { get { return theFixedHeaders; } }

        /// <summary>
        /// The acknowledgement identifier of this message
        /// </summary>
        public string AckId { get; set; }

        /// <summary>
        /// Position of the data following the headers in the buffer the message was read from
        /// </summary>
        public int DataPosition { get; set; }

        #endregion

        #region UnpackHeaders

        /// <summary>
        /// The first GetNumberOfFixedHeaders entries become fixed headers and the rest user
        /// headers; for example 3 entries with 1 fixed give 1 fixed and 2 user headers.
        /// </summary>
        private void UnpackHeaders(string[] headerList, IMessageHeaderTransformer headerTransformer)
        {
            int numberOfFixedHeaders = GetNumberOfFixedHeaders();

            // An empty list is only an error when the message type requires fixed headers.
            if (headerList == null || headerList.Length == 0)
            {
                if (numberOfFixedHeaders > 0)
                {
                    throw new DiffusionMessageException("No headers supplied.");
                }
            }
            else
            {
                if (headerList.Length < numberOfFixedHeaders)
                {
                    throw new DiffusionMessageException(string.Format("Only {0} headers when at least {1} are required.", headerList.Length, numberOfFixedHeaders));
                }

                for (int x = 0; x < headerList.Length; x++)
                {
                    if (x < numberOfFixedHeaders)
                    {
                        if (theFixedHeaders == null)
                        {
                            theFixedHeaders = new List<string>();
                        }
                        theFixedHeaders.Add(headerList[x]);
                    }
                    else
                    {
                        if (theUserHeaders == null)
                        {
                            theUserHeaders = new List<string>();
                        }
                        theUserHeaders.Add(headerList[x]);
                    }
                }
            }
            // ApplyFixedHeaders runs only when fixed headers are expected, so subclasses can rely
            // on the list holding at least that many entries.
            if (numberOfFixedHeaders > 0)
            {
                try
                {
                    ApplyFixedHeaders(theFixedHeaders, headerTransformer);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            // Recomputed here because header lists changed without going through the setters.
            SetHeaderLength();
        }

        /// <summary>
        /// Parses headers from the buffer starting at its current position, then restores position
        /// and limit so the caller sees the buffer unchanged.
        /// </summary>
        private void UnpackHeaders(ByteBuffer buffer, IMessageHeaderTransformer headerTransformer)
        {
            int msgLen = MessageUtils.GetMessageLength(buffer);

            // Remember the original position and limit so that we can set them after extracting the payload
            int posStart = buffer.Position;
            int limStart = buffer.Limit;

            // Fast-forward the position to skip the static header
            buffer.Position = posStart + MessageUtils.GetStaticHeaderLength();

            // Set the limit in case there happens to be a field separator in the payload data
            buffer.Limit = posStart + msgLen;

            // Split the headers out into strings in the temporary byte[] 
            string[] headerList = MessageUtils.SplitUntil(buffer, FIELD_DELIMITER, RECORD_DELIMITER);

            // Captured before restoring the position so it marks where the payload starts after
            // the record delimiter.
            DataPosition = buffer.Position;

            // Return the buffer to its original position.  We could use a mark and reset in the above,
            // but the fact that we would need the reset anyway in theroy mitigates the cost of having to
            // do it here.  For the time being at least.
            buffer.Position = posStart;
            buffer.Limit = limStart;

            // No header strings means the record delimiter was never reached within the message
            // length.
            if (headerList.Length == 0)
            {
                throw new DiffusionMessageException("Header delimiter not found in message.");
            }

            UnpackHeaders(headerList, headerTransformer);
        }

        /// <summary>
        /// Decodes the header bytes between the static header and rdPos as UTF-8 and splits them on
        /// the field delimiter.
        /// </summary>
        private void UnpackHeaders(ByteBufferBase buffer, int rdPos, IMessageHeaderTransformer headerTransformer)
        {
            // rdPos must not be below the static header length, otherwise the array length is
            // negative.
            int hdrLen = rdPos - theStaticHeaderLength;
            var hdrBuf = new byte[hdrLen];
            Buffer.BlockCopy(buffer.Bytes, theStaticHeaderLength, hdrBuf, 0, hdrLen);
            string[] headerList;

            try
            {
                headerList = System.Text.Encoding.UTF8.GetString(hdrBuf).Split(new[] { FIELD_DELIMITER_CHAR });
            }
            catch (Exception)
            {
                throw;
            }
            UnpackHeaders(headerList, headerTransformer);
        }

        /// <summary>
        /// Header length is the static header plus the UTF-8 byte size of every header plus one
        /// byte per header for delimiters.
        /// </summary>
        protected void SetHeaderLength()
        {
            int hdrLen = theStaticHeaderLength;
            if (HasHeaders)
            {
                List<string> allHeaders = GetAllHeaders();
                foreach (string hdr in allHeaders)
                {
                    byte[] bytes;
                    try
                    {
                        bytes = System.Text.Encoding.UTF8.GetBytes(hdr);
                    }
                    catch (Exception)
                    {
                        // Falls back to the system default encoding if UTF-8 encoding throws.
                        bytes = System.Text.Encoding.Default.GetBytes(hdr);
                    }

                    hdrLen += bytes.Length;
                }

                // There can be 'n' headers
                //      There are 'n-1' separators
                //      There is a record separator
                //      Header length is:
                //      Fixed (message type + header length indicator) +
                //      Sum of fixed and custom headers +
                //          (n-1 + record separator header separators)

                hdrLen = hdrLen + allHeaders.Count;
            }
            theHeaderLength = hdrLen;
        }

        /// <summary>
        /// Get all headers, includes both fixed headers and user headers.
        /// </summary>
        /// <returns>List of headers.</returns>
        protected List<string> GetAllHeaders()
        {
            // Fixed headers come before user headers, matching their order on the wire.
            var allHeaders = new List<string>();
            if (theFixedHeaders != null)
            {
                allHeaders.AddRange(theFixedHeaders);
            }
            if (theUserHeaders != null)
            {
                allHeaders.AddRange(theUserHeaders);
            }
            return allHeaders;
        }

        #endregion

        #region Basic Method Impl

        /// <summary>
        /// Returns true if this is a topic message, as sent from EDG or BDS or SDS to a client.
        /// This needs further consideration - is not satisfactory.
        /// </summary>
        /// <returns>boolean</returns>
        public override bool IsTopicMessage()
        {
            return false;
        }

        /// <summary>
        /// Timestamp for when the message (for sending) was created. 
        /// This is the time the first message action is applied at the DataEventDistributor, 
        /// this may not be the same value as what is obtained
        /// from the message itself, since the message may have been involved in a merge which 
        /// would not updateOn its timestamp then.
        /// But subsequent operations applied at that stage would use the real timestamp.
        /// 
        /// In an expedited message set, this will be the timestamp of the last message sent in the set.
        /// Since some messages may be involved in a merge before they reach us, the timestamp will 
        /// be null. In such cases
        /// it is up to the receiving application to set the timestamp according to its needs.
        /// For example, the timestamp of when the message was first received may be used.
        /// </summary>
        public override long Timestamp { get; set; }

        /// <summary>
        /// Is this message locked for changing
        /// </summary>
        public override bool IsLocked { get; set; }

        /// <summary>
        /// Get the user headers on this message. The headers must be a record.
        /// </summary>
        /// <returns>List of header strings</returns>
        public override List<string> GetHeaders()
        {
            // Returns a fresh empty list when none are set, so adding to that list does not give
            // the message headers.
            if (theUserHeaders == null)
            {
                return new List<string>();
            }
            return theUserHeaders;
        }

        public override List<string> Headers
        {
            get
            {
                if (theUserHeaders == null)
                {
                    return new List<string>();
                }

                return theUserHeaders;
            }
        }

        public bool HasUserHeaders { get { return !(theUserHeaders == null); } }

        /// <summary>
        /// Get a particular user header.
        /// </summary>
        /// <param name="index">Index (0 based) of field</param>
        /// <returns>Field text</returns>
        public override string GetHeader(int index)
        {
            // An index out of range is swallowed and returns null.
            string value = null;
            try
            {
                if (theUserHeaders != null)
                {

                    value = theUserHeaders[index];
                }
            }
            catch (Exception)
            {
            }

            return value;
        }

        public override void SetHeaders(params string[] headers)
        {
            if (headers == null || headers.Length == 0)
            {
                return;
            }

            SetHeaders(new List<string>(headers));
        }

        /// <summary>
        /// Null or empty input is ignored; user headers can only be set once and a second set
        /// throws.
        /// </summary>
        public override void SetHeaders(List<string> headers)
        {
            if (headers == null || headers.Count == 0)
            {
                return;
            }

            if (theUserHeaders != null)
            {
                throw new DiffusionMessageException("Headers already set");
            }

            theUserHeaders = new List<string>();
            foreach (var header in headers)
            {
                // Null headers are stored as empty strings so the length and wire encoding never
                // see null.
                theUserHeaders.Add(header ?? string.Empty);
            }
            isHeaderLengthComputed = false;
        }

        /// <summary>
        /// Compare this message to another message 
        /// <p>
        /// <p> This method uses DEFAULT_COMPARATOR to compare messages</p>
        /// </summary>
        /// <param name="message">message to compare against</param>
        /// <returns>return a positive number if this message greater than the the other</returns>
        public override int CompareTo(IMessageBase message)
        {
            return DEFAULT_COMPARATOR.Compare(this, message);
        }

        /// <summary>
        /// Compare this message to another message using comparator, if comparator is null, method will invoke default comparator
        /// 
        /// </summary>
        /// <param name="message">message to compare aganist</param>
        /// <param name="comparator">comparator used to compare</param>
        /// <returns>return a positive number if this message greater than the the other</returns>
        public override int CompareTo(IMessageBase message, MessageComparator comparator)
        {
            // A null comparator falls back to the default comparator.
            if (comparator == null)
            {
                return CompareTo(message);
            }
            else
            {
                return comparator.Compare(this, message);
            }
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object
        /// </summary>
        /// <param name="obj">Object instance</param>
        /// <returns>boolean</returns>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is IMessageBase))
            {
                return false;
            }
            // Equality is defined by the default comparator returning 0.
            return CompareTo((IMessageBase)obj) == 0;
        }

        /// <summary>
        /// Server function hash code
        /// </summary>
        /// <returns>int</returns>
        public override int GetHashCode()
        {
            // A constant hash keeps Equals and GetHashCode consistent because equality comes from
            // the comparator, at the cost of every message sharing one hash bucket.
            return 0;
        }

        /// <summary>
        /// Returns true if this is a data message (input or output) - otherwise
        /// (for example this is a control message) returns false.
        /// </summary>
        /// <returns>boolean</returns>
        public virtual bool IsDataMessage()
        {
            return false;
        }

        /// <summary>
        /// Returns true if this is a control message (input or output) - otherwise
        /// (for example this is a data message) returns false.
        /// </summary>
        /// <returns>boolean</returns>
        public virtual bool IsControlMessage()
        {
            return false;
        }

        #endregion

        public abstract int GetMessageLength();

        /// <summary>
        /// For internal use only. No guarantees will given for future compatibility, robustness and scalability.
        /// Returns a buffer containing the wire-format headers for this message.
        /// </summary>
        /// <returns>buffer containing the wire-format headers</returns>
        [Obsolete("The method definition will change in future versions. Parameter fragmented will be removed.")]
        public abstract ByteBuffer GetBufferForWriting(ConnectionCapabilities capabilities, bool fragmented = false);

        /// <summary>
        /// Overridden to give the number of fixed headers. Will be used to calculate the length of the messsage.
        /// </summary>
        /// <returns>number of fixed headers.</returns>
        protected virtual int GetNumberOfFixedHeaders()
        {
            return 0;
        }

        /// <summary>
        /// Add fixed header at the end of existing header. 
        /// </summary>
        /// <param name="header">Header to be added</param>
        public virtual void AddFixedHeader(string header)
        {
            if (theFixedHeaders == null)
            {
                theFixedHeaders = new List<string>();
            }
            theFixedHeaders.Add(header);
            // Clears the flag so HeaderLength is recomputed with the new header.
            isHeaderLengthComputed = false;
        }

        /// <summary>
        /// Apply headers specified.
        /// </summary>
        /// <param name="headers"></param>
        /// <param name="headerTransformer"></param>
        protected virtual void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer) { }

        /// <summary>
        /// Function to get the ackId of this message.
        /// </summary>
        /// <returns>Nothing. This function expects to operate on derived classess.</returns>
        protected virtual string GetAckId() { return string.Empty; }

        #region Check Headers

        /// <summary>
        /// Requires exactly length headers; a null array is allowed only when length is 0.
        /// </summary>
        protected static void CheckHeaders(int length, params string[] headers)
        {
            if (headers == null)
            {
                if (length > 0)
                {
                    throw new DiffusionMessageException("No headers supplied.");
                }
                return;
            }

            if (headers.Length != length)
            {
                throw new DiffusionMessageException("Incorrect number of headers supplied.");
            }
        }

        #endregion

        /// <summary>
        /// Replaces any existing fixed headers; at least one header is required.
        /// </summary>
        protected virtual void SetFixedHeaders(params string[] headers)
        {
            if (headers == null || headers.Length == 0)
            {
                throw new DiffusionMessageException("No headers supplied");
            }

            theFixedHeaders = new List<string>();
            foreach (var header in headers)
            {
                theFixedHeaders.Add(header ?? string.Empty);
            }
            isHeaderLengthComputed = false;
        }

        public void Write(ByteBuffer buffer, ConnectionCapabilities capabilities)
        {
            if (buffer != null)
            {
                try
                {
                    // Any failure while building or copying the bytes is wrapped in
                    // DiffusionMessageException.
                    buffer.Put(GetBufferForWriting(capabilities));
                }
                catch (Exception e)
                {
                    throw new DiffusionMessageException("Unable to write message to buffer", e);
                }
            }
        }

        /// <summary>
        /// Writes without capabilities; the async flag is passed as true.
        /// </summary>
        public void Write(SslStream stream)
        {
            Write(stream, null, true);
        }

        public void Write(IDiffusionSocket socket)
        {
            Write(socket, null);
        }


        /// <summary>
        /// The async flag is not read here; the write is synchronous. IO errors are logged as fatal
        /// and then wrapped, like other failures.
        /// </summary>
        public void Write(SslStream stream, ConnectionCapabilities capabilities, bool async)
        {
            try
            {
                if (stream != null)
                {
                    var buffer = GetBufferForWriting(capabilities);
                    try
                    {
                        stream.Write(buffer.Bytes);
                        stream.Flush();
                    }
                    catch (IOException ioException)
                    {
                        LogService.Fatal(ioException);
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                throw new DiffusionMessageException("Unable to write message to channel", e);
            }
        }

        public void Write(IDiffusionSocket socket, ConnectionCapabilities capabilities)
        {
            try
            {
                if (socket != null)
                {
                    socket.SendBytes(GetBufferForWriting(capabilities).Bytes);
                }
            }
            catch (Exception e)
            {
                throw new DiffusionMessageException("Unable to write message to channel", e);
            }
        }
    }
}
