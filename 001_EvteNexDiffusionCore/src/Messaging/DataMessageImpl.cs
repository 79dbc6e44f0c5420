namespace EvteNex.DiffusionCore.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using EvteNex.DiffusionCore.Buffering;
    using EvteNex.DiffusionCore.Buffering.Service;
    using EvteNex.DiffusionCore.Connection;
    using EvteNex.DiffusionCore.Enums;
    using EvteNex.DiffusionCore.Exceptions;
    using EvteNex.DiffusionCore.Messaging.Data.metadata;
    using EvteNex.DiffusionCore.Messaging.Topic;
    using EvteNex.DiffusionCore.PropertyHandlers;

    /// <summary>
    /// A data message keeps up to two copies of its content: theByteBuffer holds the plain bytes
    /// and theEncodedByteBuffer holds an encoded form. At least one of them is set while the
    /// message is alive. When only the encoded copy exists, the message is neither readable nor
    /// writable until it is decoded.
    /// </summary>
    [Serializable]
    public class DataMessageImpl : MessageImpl, IDataMessage, IMessageBase, IDisposable
    {
        /// <summary>
        /// This is the plain (decoded) buffer. Its first bytes are the static header that carries
        /// length, type and encoding, then come the user headers ending in a record delimiter, then
        /// the body. Limit marks the end of the written data.
        /// </summary>
        private ByteBuffer theByteBuffer;
        /// <summary>
        /// This is the encoded copy. It is null while the message holds only plain bytes. Once it
        /// is set, writing has to decode first and drop it, so the two copies cannot drift apart.
        /// </summary>
        private ByteBuffer theEncodedByteBuffer;
        private bool thisIsWritable;
        private bool thisIsReadable;
        private string theCharset = System.Text.Encoding.Default.WebName;
        /// <summary>
        /// This becomes true after the first record is written. The next record then gets a record
        /// delimiter before it, even if the buffer has not grown past the headers.
        /// </summary>
        private bool thisHasRecords;
        /// <summary>
        /// When a read ends on a trailing field delimiter, this flag is set. The next read then
        /// returns the empty final field instead of reporting the end.
        /// </summary>
        private bool thisIsProcessingFinalEmptyField;
        /// <summary>
        /// When a read ends on a trailing record delimiter, this flag is set. The next record read
        /// then returns one empty record before reporting the end.
        /// </summary>
        private bool thisIsProcessingFinalEmptyRecord;

        public override DiffusionMessageType MessageType
        {
            get
            {
                return base.MessageType;
            }
            // The type is written into every buffer that exists. This keeps the stored type byte
            // the same in the plain and encoded copies.
            set
            {
                base.MessageType = value;
                if (this.theByteBuffer != null)
                {
                    MessageUtils.SetMessageType(this.theByteBuffer, value);
                }
                if (this.theEncodedByteBuffer != null)
                {
                    MessageUtils.SetMessageType(this.theEncodedByteBuffer, value);
                }
            }
        }

        public ByteBuffer InternalBuffer
        {
            get
            {
                return this.theByteBuffer;
            }
        }

        /// <summary>
        /// The size is checked against the configured maximum before the cast to int. A long value
        /// larger than the maximum is rejected here and never truncated.
        /// </summary>
        public DataMessageImpl(DiffusionMessageType type, long initialSize)
            : base(type)
        {
            int maxMessageSize = APIProperties.GetMaximumMessageSize();
            if (initialSize > maxMessageSize)
            {
                throw new DiffusionMessageException(
                    string.Format(
                        "Cannot create a message of initial size {0} bytes - maximum message size is {1}.",
                        initialSize,
                        maxMessageSize));
            }

            this.theByteBuffer = new ByteBuffer((int)initialSize, true);

            int staticHeaderLength = MessageUtils.GetStaticHeaderLength();
            // Limit is set before the length so the static header region counts as written.
            // Position is then placed just after it, so the first write lands after the header.
            this.theByteBuffer.Limit = staticHeaderLength;
            MessageUtils.SetMessageLength(this.theByteBuffer, staticHeaderLength);
            MessageUtils.SetMessageType(this.theByteBuffer, type);
            MessageUtils.SetMessageEncoding(this.theByteBuffer, (byte)MessageEncodingType.NONE);
            this.theByteBuffer.Position = staticHeaderLength;

            this.thisIsReadable = this.thisIsWritable = true;
        }

        /// <summary>
        /// This builds a plain buffer from an external message. The layout is the static header,
        /// then the headers joined by field delimiters and ended by a record delimiter, then the
        /// raw data.
        /// </summary>
        public DataMessageImpl(IExternalMessage message) : base(message)
        {
            try
            {
                int headerLength = this.HeaderLength;
                byte[] data = message.Data;
                // The total is HeaderLength, which already includes the static header, plus the
                // data length. Limit is reset from Position afterwards.
                int thisLimit = headerLength + data.Length;

                this.theByteBuffer = new ByteBuffer(thisLimit);

                MessageUtils.SetMessageLength(this.theByteBuffer, thisLimit);
                MessageUtils.SetMessageType(this.theByteBuffer, message.MessageType);
                MessageUtils.SetMessageEncoding(this.theByteBuffer, (byte)MessageEncodingType.NONE);
                this.theByteBuffer.Position = MessageUtils.GetStaticHeaderLength();

                List<string> headers = this.GetAllHeaders();
                this.CopyHeadersToBuffer(this.theByteBuffer, headers.ToArray());

                this.theByteBuffer.Put(data);

                // Limit is taken from the write position, so it reflects the bytes that were
                // really written and not the estimate used for capacity.
                this.theByteBuffer.Limit = this.theByteBuffer.Position;
                MessageUtils.SetMessageLength(this.theByteBuffer, this.theByteBuffer.Limit);
                this.theByteBuffer.Position = headerLength;

                this.thisIsReadable = this.thisIsWritable = true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected DataMessageImpl(DiffusionMessageType type, int capacity)
            : this(type, capacity, null)
        {
        }

        /// <summary>
        /// A capacity of zero still allocates room for the static header. A null encoding is stored
        /// as NONE.
        /// </summary>
        protected DataMessageImpl(
            DiffusionMessageType type,
            int capacity,
            MessageEncodingType? encoding)
            : base(type)
        {
            this.theCharset = System.Text.Encoding.Default.WebName;

            try
            {
                if (capacity == 0)
                {
                    this.theByteBuffer = ByteBuffer.Allocate(MessageUtils.GetStaticHeaderLength());
                }
                else
                {
                    this.theByteBuffer = ByteBuffer.Allocate(capacity);
                }

                int thisHeaderLength = MessageUtils.GetStaticHeaderLength();

                // If Allocate returns null, the message is left with no buffer and both flags stay
                // false.
                if (this.theByteBuffer != null)
                {
                    try
                    {
                        this.theByteBuffer.Limit = thisHeaderLength;
                        MessageUtils.SetMessageLength(this.theByteBuffer, thisHeaderLength);
                    }
                    catch (Exception ex)
                    {
                        throw new DiffusionMessageException(
                            this.theByteBuffer + " is too small: " + ex);
                    }

                    MessageUtils.SetMessageType(this.theByteBuffer, type);
                    MessageUtils.SetMessageEncoding(this.theByteBuffer, (byte)(encoding ?? MessageEncodingType.NONE));

                    this.theByteBuffer.Position = thisHeaderLength;

                    this.thisIsReadable = this.thisIsWritable = true;
                }
            }
            catch (Exception ex)
            {
                throw new DiffusionMessageException("Unable to create message: " + ex);
            }
        }

        public DataMessageImpl(DiffusionMessageType type)
            : base(type)
        {
            try
            {
                int thisHeaderLength = MessageUtils.GetStaticHeaderLength();

                this.theByteBuffer = new ByteBuffer(thisHeaderLength);
                this.theByteBuffer.Limit = thisHeaderLength;
                MessageUtils.SetMessageLength(this.theByteBuffer, thisHeaderLength);
                MessageUtils.SetMessageType(this.theByteBuffer, type);

                MessageUtils.SetMessageEncoding(this.theByteBuffer, (byte)MessageEncodingType.NONE);
                this.theByteBuffer.Position = thisHeaderLength;

                this.thisIsReadable = true;
                this.thisIsWritable = true;
            }
            catch (Exception ex)
            {
                this.ReturnBuffers();
                throw new DiffusionMessageException("Unable to parse message", ex);
            }
        }

        /// <summary>
        /// This rebuilds a message from a received buffer whose headers were changed by the
        /// transformer. The old body starts after the first record delimiter found past the static
        /// header. If there is no delimiter, the scan stops at Limit and the body is empty.
        /// </summary>
        public DataMessageImpl(DiffusionMessageType type, ByteBuffer buffer, IMessageHeaderTransformer headerTransformer)
            : base(type, buffer, headerTransformer)
        {
            try
            {
                int staticHeaderLength = MessageUtils.GetStaticHeaderLength();
                int dynamicHeaderLength = this.HeaderLength;

                // copy message
                int oldLength = MessageUtils.GetMessageLength(buffer);

                int oldBodyPos = staticHeaderLength;
                for (; oldBodyPos < buffer.Limit; ++oldBodyPos)
                {
                    if (buffer.Get(oldBodyPos) == MessageBase.RECORD_DELIMITER)
                    {
                        // Move past the delimiter
                        oldBodyPos++;
                        break;
                    }
                }

                // Worked example: the old length is 50 and the body starts at 20, with new headers
                // of 15. Then messageLength is 50 − 20 + 15 = 45, which is the new header length plus
                // the 30 body bytes.
                int messageLength = oldLength - oldBodyPos + dynamicHeaderLength;
                this.theByteBuffer = new ByteBuffer(messageLength);

                MessageUtils.SetMessageLength(this.theByteBuffer, messageLength);
                MessageUtils.SetMessageType(this.theByteBuffer, type);
                var encoding = MessageUtils.GetMessageEncoding(buffer);
                MessageUtils.SetMessageEncoding(this.theByteBuffer, encoding);
                this.theByteBuffer.Position = staticHeaderLength;

                List<string> headers = this.GetAllHeaders();
                this.CopyHeadersToBuffer(this.theByteBuffer, headers.ToArray());

                // The copy runs up to the stored message length, not the old Limit. Any bytes
                // after the declared length are dropped.
                for (; oldBodyPos < oldLength; ++oldBodyPos)
                {
                    this.theByteBuffer.Put(buffer.Get(oldBodyPos));
                }

                this.theByteBuffer.Position = dynamicHeaderLength;

                // If the incoming bytes are encoded, they are kept only as the encoded copy and
                // both flags are cleared. Any read or write must decode them first.
                if (ByteEncoding.IsEncoded(encoding))
                {
                    this.theEncodedByteBuffer = this.theByteBuffer;
                    this.theByteBuffer = null;
                    this.thisIsReadable = this.thisIsWritable = false;
                }
                else
                {
                    this.thisIsReadable = this.thisIsWritable = true;
                }
            }
            catch (Exception ex)
            {
                this.ReturnBuffers();
                throw new DiffusionMessageException("Unable to parse message", ex);
            }
        }

        #region Object methods

        /// <summary>
        /// When an encoded copy exists, its size is reported, because that is what would go on the
        /// wire.
        /// </summary>
        public override int Size()
        {
            if (this.theEncodedByteBuffer != null)
            {
                return this.theEncodedByteBuffer.Limit;
            }
            return this.theByteBuffer.Limit;
        }

        public override int Capacity()
        {
            if (this.theByteBuffer != null)
            {
                return this.theByteBuffer.Capacity;
            }
            return this.theEncodedByteBuffer.Capacity;
        }

        /// <summary>
        /// A fixed header can only be added while the buffer holds nothing but headers and there
        /// are no user headers yet. The length is updated before any bytes are written, so a buffer
        /// that is too small fails before it is changed.
        /// </summary>
        public override void AddFixedHeader(string header)
        {
            if (!this.thisIsWritable)
            {
                this.PrepareForWriting();
            }

            // Get current limit
            int limit = this.theByteBuffer.Limit;

            int headerLength = this.HeaderLength;

            // Do not allow a header addition if the limit has already been changed
            if (limit > headerLength)
            {
                throw new DiffusionMessageException("Message already has data");
            }

            if (this.HasUserHeaders)
            {
                throw new DiffusionMessageException("Message already has headers");
            }

            base.AddFixedHeader(header);

            limit = this.HeaderLength;

            try
            {
                MessageUtils.SetMessageLength(this.theByteBuffer, limit);
            }
            catch (Exception)
            {
                throw new DiffusionMessageException(this.theByteBuffer + "cannot accommodate headers of size " + limit);
            }

            int staticHeaderLength = MessageUtils.GetStaticHeaderLength();

            // When headers already exist, the old record delimiter at headerLength − 1 is
            // overwritten with a field delimiter. The new header is then appended after it and
            // ended with a fresh record delimiter.
            if (headerLength > staticHeaderLength)
            {
                // Move header pointer to delimiter position of previous header
                this.theByteBuffer.Put(headerLength - 1, MessageBase.FIELD_DELIMITER);

                // Move buffer pointer to position before record delimiter
                this.theByteBuffer.Position = headerLength;
            }
            else
            {
                // first header - Move pointer to start of headers
                this.theByteBuffer.Position = staticHeaderLength;
            }

            byte[] newHeader;

            try
            {
                newHeader = System.Text.Encoding.UTF8.GetBytes(header);
            }
            catch (Exception)
            {
                // Default platform encoding as fallback.
                newHeader = System.Text.Encoding.Default.GetBytes(header);
            }

            this.theByteBuffer.Put(newHeader);
            this.theByteBuffer.Put(MessageBase.RECORD_DELIMITER);
        }

        /// <summary>
        /// This may decode an encoded message as a side effect. The output shows the length, type
        /// and encoding, then the content with the header record in brackets. Bytes are cast
        /// straight to char, so multi-byte UTF-8 text will not display correctly.
        /// </summary>
        public override string ToString()
        {
            // force read
            if (!this.thisIsReadable)
            {
                this.PrepareForReading();
            }

            ByteBuffer buf = this.theByteBuffer ?? this.theEncodedByteBuffer;

            StringBuilder buff = new StringBuilder();

            buff.Append("(L="); //$NON-NLS-1$
            buff.Append(buf.Limit);
            buff.Append(",T="); //$NON-NLS-1$
            buff.Append(MessageUtils.GetMessageType(buf));
            buff.Append(",E="); //$NON-NLS-1$
            buff.Append(
                this.theEncodedByteBuffer == null
                    ? MessageUtils.GetMessageEncoding(buf)
                    : MessageUtils.GetMessageEncoding(this.theEncodedByteBuffer));
            buff.Append(")"); //$NON-NLS-1$

            bool isHeaderRecord = this.HasHeaders;

            if (isHeaderRecord)
            {
                buff.Append("["); //$NON-NLS-1$
            }

            for (int i = MessageUtils.GetStaticHeaderLength(); i < buf.Limit; i++)
            {
                byte element = buf.Get(i);

                if (element == MessageBase.RECORD_DELIMITER)
                {
                    buff.Append(MessageUtils.recordDelimiterDisplay);
                    if (isHeaderRecord)
                    {
                        buff.Append("]"); //$NON-NLS-1$
                        isHeaderRecord = false;
                    }
                }
                else if (element == MessageBase.FIELD_DELIMITER)
                {
                    buff.Append(MessageUtils.fieldDelimiterDisplay);
                }
                else if (element == MessageBase.MESSAGE_DELIMITER)
                {
                    buff.Append(MessageUtils.messageDelimiterDisplay);
                }
                else
                {
                    buff.Append((char)element);
                }
            }

            return buff.ToString();
        }

        protected void SetFixedHeaders(TopicAliasMap topicAliasMap, params string[] headers)
        {
            this.SetFixedHeaders(headers);
        }

        /// <summary>
        /// The headers are rewritten from the start of the header area, which replaces any headers
        /// already there. The length is set from HeaderLength once the base class has recorded the
        /// new headers.
        /// </summary>
        protected override void SetFixedHeaders(params string[] headers)
        {
            if (headers == null)
            {
                return;
            }

            base.SetFixedHeaders(headers);

            // Reset the buffer position and limit
            this.theByteBuffer.Position = MessageUtils.GetStaticHeaderLength();
            MessageUtils.SetMessageLength(this.theByteBuffer, this.HeaderLength);

            // Apply headers
            bool prependValues = false;

            foreach (string header in headers)
            {
                if (prependValues)
                {
                    this.theByteBuffer.Put(MessageBase.FIELD_DELIMITER);
                }
                else
                {
                    prependValues = true;
                }

                byte[] fixedHeader;

                try
                {
                    fixedHeader = System.Text.Encoding.UTF8.GetBytes(header);
                }
                catch (Exception)
                {
                    // Default platform encoding as fallback.
                    fixedHeader = System.Text.Encoding.Default.GetBytes(header);
                }

                this.theByteBuffer.Put(fixedHeader);
            }

            // terminator   
            this.theByteBuffer.Put(MessageBase.RECORD_DELIMITER);
        }

        public override int GetMessageLength()
        {
            if (this.theEncodedByteBuffer != null)
            {
                return MessageUtils.GetMessageLength(this.theEncodedByteBuffer);
            }
            return MessageUtils.GetMessageLength(this.theByteBuffer);
        }

        /// <summary>
        /// When fragmented is true, the value it produces can be replaced by the branches below. If
        /// the encoded copy can be sent as it is, it is used. Otherwise the plain bytes are decoded
        /// or encoded to match what the connection can handle.
        /// </summary>
        [Obsolete("The method definition will change in future versions. Parameter fragmented will be removed.")]
        public override ByteBuffer GetBufferForWriting(ConnectionCapabilities capabilities, bool fragmented = false)
        {
            ByteBuffer buffer = null;

            if (fragmented && this.theByteBuffer != null)
            {
                buffer = this.GetTrimmedBuffer(this.theByteBuffer);
            }

            if (this.theEncodedByteBuffer != null)
            {
                byte encoding = MessageUtils.GetMessageEncoding(this.theEncodedByteBuffer);
                if (ByteEncoding.IsCompatibleWith(encoding, capabilities))
                {
                    // we have an encoded buffer which the recipient can read natively, write it and
                    // return
                    buffer = this.GetTrimmedBuffer(this.theEncodedByteBuffer);
                }
                else
                {
                    // decode the encoded buffer
                    if (this.theByteBuffer == null)
                    {
                        // Decoding keeps the encoded copy, so a later connection that can accept
                        // it may still receive it without encoding again.
                        this.Decode(true);
                    }

                    buffer = this.GetTrimmedBuffer(this.theByteBuffer);
                }
            }
            else
            {
                byte encoding = MessageUtils.GetMessageEncoding(this.theByteBuffer);
                // Encoding is tried only when the connection can read the resulting encoding. If
                // Encode fails, the message is reset to no encoding and the plain buffer is sent.
                if (ByteEncoding.IsEncodingNeeded(encoding))
                {
                    byte encodedEncoding = ByteEncoding.EncodedEncoding(encoding);
                    if (ByteEncoding.IsCompatibleWith(encodedEncoding, capabilities))
                    {
                        if (this.Encode())
                        {
                            buffer = this.GetTrimmedBuffer(this.theEncodedByteBuffer);
                        }
                    }
                }
                if (buffer == null)
                {
                    buffer = this.theByteBuffer;
                }
            }

            if (buffer != null)
            {
                if (this.SetMessageLengthOnWrite)
                {
                    MessageUtils.SetMessageLength(buffer, buffer.Limit);
                }

                // Getting the buffer for writing locks the message. Any later PrepareForWriting
                // will throw, so the bytes handed out cannot be changed afterwards.
                buffer = GetTrimmedBuffer(buffer);

                // This message is now locked and should not be written to again
                this.IsLocked = true;

                buffer.Rewind();
            }

            return buffer;
        }

        /// <summary>
        /// This returns a copy of the plain bytes up to Limit, positioned at the start of the body.
        /// Reading from the copy never moves this message's own position.
        /// </summary>
        public ByteBuffer GetBufferForReading()
        {
            this.PrepareForReading();

            ByteBuffer thisByteBuffer = new ByteBuffer();
            thisByteBuffer.Put(this.theByteBuffer.Bytes, 0, this.theByteBuffer.Limit, true);
            thisByteBuffer.Position = this.HeaderLength;

            return thisByteBuffer;
        }

        public override bool IsDataMessage()
        {
            return true;
        }

        public override bool IsServerPingMessage()
        {
            return false;
        }

        public override bool IsCredentialsRejectedMessage()
        {
            return false;
        }

        public override bool IsCredentialsMessage()
        {
            return false;
        }

        public override bool IsClientTopicMessage()
        {
            return false;
        }

        public override bool IsPingMessage()
        {
            return false;
        }

        public override bool IsAbortNotification()
        {
            return false;
        }

        public override bool IsAckMessage()
        {
            return false;
        }

        public override bool IsFetchRequest()
        {
            return false;
        }

        public override bool IsTopicStatus()
        {
            return false;
        }

        [Obsolete("This method will be removed in future versions. There is no replacement available.")]
        public override bool IsCancelFragments()
        {
            return false;
        }

        /// <summary>
        /// Like AddFixedHeader, this only works before any body data is written. Null headers still
        /// count as a field but add no bytes, so [a, null] is written as "a" followed by an empty
        /// field.
        /// </summary>
        public override void SetHeaders(List<string> headers)
        {
            if (headers == null || headers.Count == 0)
            {
                return;
            }

            if (!this.thisIsWritable)
            {
                // Encoding performed by the decode method...
                this.PrepareForWriting();
            }

            // Get current limit
            int limit = this.theByteBuffer.Limit;
            int headerLength = this.HeaderLength;

            // Do not allow a header addition if the limit has already been changed
            if (limit > headerLength)
            {
                throw new DiffusionMessageException("Headers cannot be set as message already has data.");
            }

            base.SetHeaders(headers);

            limit = this.HeaderLength;

            try
            {
                MessageUtils.SetMessageLength(this.theByteBuffer, limit);
            }
            catch (Exception)
            {
                throw new DiffusionMessageException(this.theByteBuffer + " is too small for message headers of size " + limit);
            }

            int staticHeaderLength = MessageUtils.GetStaticHeaderLength();

            if (headerLength > staticHeaderLength)
            {
                // Move header pointer to delimiter position of previous header
                this.theByteBuffer.Put(headerLength - 1, MessageBase.FIELD_DELIMITER);

                // Move buffer pointer up to position before record delimiter
                this.theByteBuffer.Position = headerLength;
            }
            else
            {
                // first header - Move pointer to start of headers
                this.theByteBuffer.Position = staticHeaderLength;
            }

            // Apply headers
            bool prependValues = false;
            byte[] newHeader;

            foreach (string header in headers)
            {
                if (prependValues)
                {
                    this.theByteBuffer.Put(MessageBase.FIELD_DELIMITER);
                }
                else
                {
                    prependValues = true;
                }

                if (header != null)
                {
                    try
                    {
                        newHeader = System.Text.Encoding.UTF8.GetBytes(header);
                    }
                    catch (Exception)
                    {
                        // Default platform encoding as fallback.
                        newHeader = System.Text.Encoding.Default.GetBytes(header);
                    }
                    this.theByteBuffer.Put(newHeader);
                }
            }

            // terminator   
            this.theByteBuffer.Put(MessageBase.RECORD_DELIMITER);
        }

        public override void SetHeaders(params string[] headers)
        {
            if (!(headers == null || headers.Length == 0))
            {
                this.SetHeaders(new List<string>(headers));
                // After the list overload, the header length is recalculated so that body reads
                // start after the new headers.
                this.SetHeaderLength();
            }
        }

        #endregion Object methods

        #region buffer methods

        public string Charset
        {
            get
            {
                return this.theCharset;
            }
            set
            {
                this.theCharset = value;
            }
        }

        #endregion

        #region IDataMessage Members
        public bool HasRemaining
        {
            get
            {
                return this.Remaining > 0;
            }
        }

        public int Remaining
        {
            get
            {
                this.PrepareForReadability();
                return (this.theByteBuffer.Limit - this.theByteBuffer.Position);
            }
        }

        public int Length
        {
            get
            {
                this.PrepareForReadability();
                return (this.theByteBuffer.Limit - this.HeaderLength);
            }
        }
        public int MessageLength
        {
            get
            {
                if (this.theEncodedByteBuffer != null)
                {
                    return MessageUtils.GetMessageLength(this.theEncodedByteBuffer);
                }
                return MessageUtils.GetMessageLength(this.theByteBuffer);
            }
        }

        public byte TheEncoding
        {
            get
            {
                if (this.theByteBuffer == null)
                {
                    return ByteEncoding.DecodedEncoding(MessageUtils.GetMessageEncoding(this.theEncodedByteBuffer));
                }
                return MessageUtils.GetMessageEncoding(this.theByteBuffer);
            }
        }

        public bool IsEncoded
        {
            get { return this.TheEncoding != (byte)MessageEncodingType.NONE; }
        }

        /// <summary>
        /// Only unencoded values are accepted. If an encoded copy exists, it is decoded and dropped
        /// first, so the encoding byte is set on the plain buffer and no stale encoded copy is left
        /// behind.
        /// </summary>
        public void SetEncoding(byte encoding)
        {
            if (!ByteEncoding.IsValidUnencodedValue(encoding))
            {
                throw new DiffusionMessageException("Invalid Encoding " + encoding);
            }
            byte existingEncoding = this.TheEncoding;
            if (existingEncoding == encoding)
            {
                // existing encoding is the same - nothing to do
                return;
            }
            if (this.theEncodedByteBuffer != null)
            {
                // Writes delimiters and decodes the message
                this.PrepareForWriting();
            }
            MessageUtils.SetMessageEncoding(this.theByteBuffer, encoding);
        }

        /// <summary>
        /// Any failure while resetting to encoding 0 is swallowed, so this never throws.
        /// </summary>
        public void SetEncoding()
        {
            try
            {
                this.SetEncoding((byte)MessageEncodingType.NONE);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region reading methods
        /// <summary>
        /// This also clears the pending empty field and empty record flags. Without that, a read
        /// after a rewind could first return a phantom empty element.
        /// </summary>
        public void Rewind()
        {
            // Force a read 
            this.PrepareForReadability();

            // Reset the processing flags
            this.thisIsProcessingFinalEmptyRecord = this.thisIsProcessingFinalEmptyField = false;

            this.theByteBuffer.Position = this.HeaderLength;
        }

        /// <summary>
        /// Write bytes from another message into this message. This method doesn't write recordIds
        /// or fieldIds.
        /// </summary>
        /// <param name="buffer"></param>
        public void Put(ByteBuffer buffer)
        {
            if (buffer == null)
            {
                return;
            }

            // This decodes the message if needed, then copies from the buffer's current position
            // at this message's current position. The stored message length is not changed here.
            this.PrepareForWriting();
            this.theByteBuffer.Put(buffer);
        }

        public int BufferPosition()
        {
            if (!this.thisIsReadable)
            {
                this.PrepareForReading();
            }

            return this.theByteBuffer.Position;
        }

        public void BufferPosition(int position)
        {
            if (!this.thisIsReadable)
            {
                this.PrepareForReading();
            }

            this.theByteBuffer.Position = position;
        }

        #endregion

        #region writing methods
        /// <summary>
        /// Adds a single byte to end of this byte message
        /// </summary>
        /// <param name="data"></param>
        public void Put(byte data)
        {
            this.PrepareForWriteability();
            this.PutByte(data);
        }

        /// <summary>
        /// Adds bytes to end of this byte message
        /// </summary>
        /// <param name="data"></param>
        public void Put(byte[] data)
        {
            if (data != null)
            {
                this.PrepareForWriteability();
                this.PutBytes(data);
            }
        }

        /// <summary>
        /// Add field to end of this message.
        /// Adds own delimiters.
        /// </summary>
        /// <param name="data"></param>
        public void Put(params string[] data)
        {
            if (data != null)
            {
                this.PrepareForWriteability();

                foreach (string element in data)
                {
                    this.PutString(element);
                }
            }
        }

        /// <summary>
        /// Adds another message's body to the end of the current message.
        /// Does not write the record or field ids of the message.
        /// </summary>
        /// <param name="message"></param>
        public void Put(IDataMessage message)
        {
            if (message == null)
            {
                return;
            }

            if (!this.thisIsWritable)
            {
                this.PrepareForWriting();
            }

            // The cast assumes the other message is a DataMessageImpl. Only the body is copied,
            // because the reading copy starts at its header length.
            ByteBuffer messageBuffer = ((DataMessageImpl)message).GetBufferForReading();

            int thisLimit = this.theByteBuffer.Limit;
            int addedLength = messageBuffer.Remaining;
            try
            {
                // Limit is widened first so that a buffer without room fails here, before any
                // bytes are written. The body is then appended at the old Limit.
                this.theByteBuffer.Limit = (thisLimit + addedLength);
            }
            catch (Exception ex)
            {
                throw new DiffusionMessageException(
                    "Failed to put " + addedLength + " bytes into " + this.theByteBuffer, ex);
            }
            this.theByteBuffer.Position = thisLimit;
            this.theByteBuffer.Put(messageBuffer);
        }

        /// <summary>
        /// Add a record to the end of this message.
        /// Adds own delimiters.
        /// </summary>
        /// <param name="fields"></param>
        public void PutRecord(params string[] fields)
        {
            PrepareForWriteability();

            PutFields(fields, true);
        }

        public void PutRecord(params byte[] fields)
        {
            if (!this.thisIsWritable)
            {
                this.PrepareForWriting();
            }

            this.PutFields(true, fields);
        }

        /// <summary>
        /// Adds array of records to message
        /// </summary>
        /// <param name="records"></param>
        public void PutRecords(params Record[] records)
        {
            if (records != null)
            {
                if (!this.thisIsWritable)
                {
                    this.PrepareForWriting();
                }

                foreach (Record record in records)
                {
                    this.PutFields(
                        record != null ? record.GetFields().ToArray() : new[] { string.Empty }, 
                        true);
                }
            }
        }

        /// <summary>
        /// Adds a list of records to message
        /// </summary>
        /// <param name="records"></param>
        public void PutRecords(List<Record> records)
        {
            if (records != null)
            {
                this.PutRecords(records.ToArray());
            }
        }

        /// <summary>
        /// Ensures the Message is in writable state before writing occurs.
        /// </summary>
        private void PrepareForWriteability()
        {
            if (!this.thisIsWritable)
            {
                this.PrepareForWriting();
            }
        }

        /// <summary>
        /// Adds a record into this message.
        /// </summary>
        /// <param name="record"></param>
        public void PutRecord(Record record)
        {
            if (record != null)
            {
                this.PrepareForWriteability();
                this.PutFields(record.GetFields().ToArray(), true);
            }
        }

        public void PutFields(string[] fields)
        {
            this.PrepareForWriteability();
            this.PutFields(fields, false);
        }

        public void PutFields(params byte[] fields)
        {
            if (!this.thisIsWritable)
            {
                this.PrepareForWriting();
            }

            this.PutFields(false, fields);
        }

        #endregion

        #region General String and Bytes
        /// <summary>
        /// Converts the message body into a string.
        /// The message is converted by rewinding to the start of the
        /// body and reading to the end of the body.
        /// The position of the data message will be reset to the original value
        /// after the string conversion completes.
        /// </summary>
        /// <returns>the contents of the messages body converted into a string</returns>
        public string AsString()
        {
            return System.Text.Encoding.UTF8.GetString(this.AsBytes());
        }

        /// <summary>
        /// Converts the message body into an array of bytes.
        /// The message is converted by rewinding to the start of the
        /// body and reading to the end of the body.
        /// The position of the data message will be reset to the original value
        /// after the byte array conversion completes.
        /// </summary>
        /// <returns>the contents of the messages body converted into a byte array.</returns>
        public byte[] AsBytes()
        {
            // The body runs from HeaderLength to Limit. The caller's read position is restored in
            // finally, even if copying fails.
            this.PrepareForReadability();

            int currentPosition = this.BufferPosition();
            byte[] buf;
            try
            {
                buf = new byte[this.theByteBuffer.Limit - this.HeaderLength];
                this.Rewind();
                this.theByteBuffer.Position = this.HeaderLength;
                this.theByteBuffer.Get(buf);
                this.theByteBuffer.Position = currentPosition;
            }
            finally
            {
                this.BufferPosition(currentPosition);
            }

            return buf;
        }

        /// <summary>
        /// Converts the message body into a ByteBuffer.
        /// The buffer will be completely rewound and consumed, the position of this
        /// message will not be changed.
        /// The new buffer is the exact size of the data body.
        /// </summary>
        /// <returns>The data message body as a byte buffer</returns>
        public ByteBuffer AsByteBuffer()
        {
            int position = BufferPosition();
            try
            {
                Rewind();
                // Rewind places Position at the end of the headers, so Remaining is the body
                // length and the new buffer is exactly that size.
                ByteBuffer newBuf = new ByteBuffer(theByteBuffer.Remaining);
                newBuf.Put(theByteBuffer);
                return newBuf;
            }
            finally
            {
                BufferPosition(position);
            }
        }

        /// <summary>
        /// Converts the message body into an array list of fields.
        /// The message is converted by rewinding to the start of the
        /// body and reading to the end of the body.
        /// The position of the data message will be reset to the original value
        /// after the string array conversion completes.
        /// Record delimiters are discarded.
        /// </summary>
        /// <returns>the contents of the messages body as an array list of fields.</returns>
        public List<string> AsFields()
        {
            // A trailing delimiter makes NextRecord return one extra empty record. That record
            // adds no fields here but does appear in AsRecords.
            List<string> fields = new List<string>();

            int position = BufferPosition();
            try
            {
                Rewind();

                // Reads the contents of the message.
                Record record = NextRecord();

                while (record != null)
                {
                    fields.AddRange(record.GetFields());
                    record = NextRecord();
                }
            }
            finally
            {
                BufferPosition(position);
            }

            return fields;
        }

        /// <summary>
        /// Converts the message body into an array list of Records.
        /// The message is converted by rewinding to the start of the
        /// body and reading to the end of the body.
        /// The position of the data message will be reset to the original value
        /// after the string array conversion completes.
        /// </summary>
        /// <returns>the contents of the messages body as an array list of Records.</returns>
        public List<Record> AsRecords()
        {
            return AsRecords(null);
        }

        /// <summary>
        /// Converts the message body into an array list of Records.
        /// The message is converted by rewinding to the start of the
        /// body and reading to the end of the body.
        /// The position of the data message will be reset to the original value
        /// after the string array conversion completes.
        /// </summary>
        /// <returns>the contents of the messages body as an array list of Records.</returns>
        public List<Record> AsRecords(IMRecord metadata)
        {
            List<Record> records = new List<Record>();

            int position = BufferPosition();
            try
            {
                Rewind();

                // Reads the contents of the message.
                Record record = NextRecord(metadata);

                while (record != null)
                {
                    records.Add(record);
                    record = NextRecord(metadata);
                }
            }
            finally
            {
                BufferPosition(position);
            }

            return records;
        }

        public string MessageDetails()
        {
            // force read
            if (!thisIsReadable)
            {
                PrepareForReading();
            }

            ByteBuffer buf = theByteBuffer ?? theEncodedByteBuffer;

            StringBuilder sb = new StringBuilder();

            sb.Append("L="); //$NON-NLS-1$
            sb.Append(buf.Limit);
            sb.Append(",T="); //$NON-NLS-1$
            sb.Append(MessageUtils.GetMessageType(buf));
            sb.Append(",E="); //$NON-NLS-1$
            sb.Append(theEncodedByteBuffer == null
                    ? ((MessageEncodingType)MessageUtils.GetMessageEncoding(buf)).ToString()
                    : ((MessageEncodingType)MessageUtils.GetMessageEncoding(theEncodedByteBuffer)).ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Retrieves list of known headers and then the contents of the message,
        /// converting them to an array of Bytes.
        /// </summary>
        /// <returns></returns>
        public byte[] AsBytesWithHeaderInfo()
        {
            // force read
            if (!thisIsReadable)
            {
                PrepareForReading();
            }

            // Despite the name, the output is only the body converted to display form. The headers
            // are not included.
            return System.Text.Encoding.UTF8.GetBytes(MessageUtils.StringToDisplayFormat(this.AsString()));
        }
        #endregion

        #region low level reading & writing methods

        /// <summary>
        /// The number of bytes that can be written to this message without needing to increase its
        /// capacity.
        /// </summary>
        /// <returns> the number of bytes this message can hold without having its capacity</returns>
        public int Available()
        {
            // A locked message reports no free space. This avoids PrepareForWriting, which would
            // throw on a locked message.
            if (this.IsLocked)
            {
                return 0;
            }

            if (!this.thisIsWritable)
            {
                this.PrepareForWriting();
            }

            return (this.theByteBuffer.Capacity - this.theByteBuffer.Limit);
        }

        /// <summary>
        /// Gets a portion of this message's data.
        /// </summary>
        /// <param name="destination">array of bytes to store the data.</param>
        public void GetBytes(byte[] destination)
        {
            if (destination == null)
            {
                return;
            }

            this.PrepareForReadability();

            int position = this.theByteBuffer.Position;

            try
            {
                this.theByteBuffer.Get(destination);
            }
            catch (Exception ex)
            {
                this.theByteBuffer.Position = position;
                throw new DiffusionMessageException("Failed to get bytes from data buffer", ex);
            }
        }

        /// <summary>
        /// Gets a portion of this message's data; a null destination is replaced by an array of
        /// all the bytes that remain.
        /// </summary>
        public void GetBytes(ref byte[] destination)
        {
            if (destination == null)
            {
                destination = new byte[this.Remaining];
            }
            this.GetBytes(destination);
        }

        /// <summary>
        /// Gets the byte at the current position.
        /// </summary>
        /// <returns>The byte at the current position</returns>
        public byte NextByte()
        {
            this.PrepareForReadability();

            int position = this.theByteBuffer.Position;

            try
            {
                return this.theByteBuffer.Get();
            }
            catch (Exception ex)
            {
                this.theByteBuffer.Position = position;
                throw new DiffusionMessageException("Failed to read next byte from data buffer", ex);
            }
        }

        public byte NextByte(ByteBuffer buffer)
        {
            int position = buffer.Position;

            try
            {
                return buffer.Get();
            }
            catch (Exception ex)
            {
                buffer.Position = position;
                throw new DiffusionMessageException("Failed to read next byte from data buffer: " + ex);
            }
        }

        /// <summary>
        /// Read bytes from the current position in length and move the position pointer
        /// by the length
        /// </summary>
        public void NextBytes(byte[] destination)
        {
            if (destination == null)
            {
                return;
            }

            this.PrepareForReadability();

            int position = this.theByteBuffer.Position;

            try
            {
                this.theByteBuffer.Get(destination);
            }
            catch (Exception ex)
            {
                this.theByteBuffer.Position = position;
                throw new DiffusionMessageException("Failed to read bytes from data buffer", ex);
            }
        }

        public void NextBytes(ByteBuffer buffer, byte[] destination)
        {
            if (destination == null)
            {
                return;
            }

            int position = buffer.Position;

            try
            {
                buffer.Get(destination);
            }
            catch (Exception ex)
            {
                buffer.Position = position;
                throw new DiffusionMessageException("Failed to read bytes from buffer: " + ex);
            }
        }

        #endregion

        #region High level reading & writing methods

        /// <summary>
        /// return the next record read from the current position in the message
        /// Will not advance to next record until no more fields are left...
        /// </summary>
        public Record NextRecord()
        {
            return NextRecord(null);
        }

        /// <summary>
        /// Reading always goes through the plain buffer, so an encoded message is decoded first and
        /// its encoded copy is kept.
        /// </summary>
        public Record NextRecord(IMRecord metadata)
        {
            if (!thisIsReadable)
            {
                this.PrepareForReading();
            }

            return this.NextRecord(this.theByteBuffer, metadata);
        }

        /// <summary>
        /// The pending flags are checked before the buffer. This way a body ending in a delimiter
        /// yields its trailing empty element before null signals the end.
        /// </summary>
        public Record NextRecord(ByteBuffer buffer, IMRecord metadata)
        {
            // If the last element was a field delimiter then return an empty string as the last
            // element
            if (this.thisIsProcessingFinalEmptyRecord)
            {
                this.thisIsProcessingFinalEmptyRecord = false;
                this.thisIsProcessingFinalEmptyField = false;
                return new Record(metadata, new string[] { });
            }

            if (this.thisIsProcessingFinalEmptyField)
            {
                this.thisIsProcessingFinalEmptyField = false;
                return null;
            }

            int thisLimit = buffer.Limit;
            int bodyPosition = buffer.Position;

            if (bodyPosition == thisLimit)
            {
                return null;
            }

            int i;

            bool isTerminated = false;

            for (i = bodyPosition; i < thisLimit; ++i)
            {
                if (buffer.Get(i) == MessageBase.RECORD_DELIMITER)
                {
                    // We've reached the end of the record so consume the delimiter and end the loop
                    isTerminated = true;
                    break;
                }
            }

            // If we are at the end but there isn't a delimiter that means a read failure so
            // move
            // the position outside the bounds to indicate a corrupt message
            if (!isTerminated)
            {
                // When no record delimiter is found, the record runs to Limit and Position ends at
                // Limit. That is not past the bounds, so the last record is returned without any
                // error.
                i = thisLimit;
            }

            // Extract the record and create it's fields
            Record nextRecord;
            
            var length = i - bodyPosition;

            if (length > 0)
            {
                byte[] record = new byte[length];
                try
                {
                    buffer.Get(record);
                    string theRecord = System.Text.Encoding.UTF8.GetString(record);
                    // The record is decoded as UTF-8 and split on the field delimiter. For
                    // example, "a|b|" becomes three fields, the last one empty.
                    nextRecord = new Record(metadata, theRecord.Split(MessageBase.FIELD_DELIMITER_CHAR));
                }
                catch (Exception ex)
                {
                    buffer.Position = bodyPosition;
                    throw new DiffusionMessageException("Error reading from data buffer: " + ex);
                }
            }
            else
            {
                nextRecord = new Record(metadata, new string[] { });
            }

            if (isTerminated)
            {
                // Consumes the record delimiter ready for next fields / record to be read
                // Do not consume the record delimiter if no termination was found
                // as the next record is the delimiter...
                buffer.Position = (i + 1);
            }

            // This is called after the position moves, so a record ending exactly at Limit on a
            // delimiter sets the pending empty flag for the next call.
            this.CheckIfFinalElement(buffer);

            return nextRecord;
        }

        #region topic metadata

        /// <summary>
        /// Both field and record delimiters end a field, so reading field by field runs across
        /// record boundaries. Either pending flag turns into a single empty string, after which
        /// both flags are cleared.
        /// </summary>
        public string NextField(ByteBuffer buffer)
        {
            if (thisIsProcessingFinalEmptyField || thisIsProcessingFinalEmptyRecord)
            {
                thisIsProcessingFinalEmptyField = thisIsProcessingFinalEmptyRecord = false;
                return string.Empty;
            }

            int messageLimit = buffer.Limit;
            int thisBodyPosition = buffer.Position;

            if (thisBodyPosition == messageLimit)
            {
                return null;
            }

            int i;

            bool isTerminated = false;

            for (i = thisBodyPosition; i < messageLimit; ++i)
            {
                byte element = buffer.Get(i);
                // If this is the end of the record so consume the delimiter and break
                if (element == MessageBase.FIELD_DELIMITER || element == MessageBase.RECORD_DELIMITER)
                {
                    isTerminated = true;
                    break;
                }
            }

            // If we are at the end but there isn't a delimiter that means a read failure so
            // move
            // the position outside the bounds to indicate a corrupt message
            if (!isTerminated)
            {
                i = messageLimit;
            }

            string thisField = string.Empty;

            // Extract the field
            int fieldLength = i - thisBodyPosition;
            if (fieldLength > 0)
            {
                byte[] field = new byte[fieldLength];
                try
                {
                    buffer.Get(field);
                    thisField = System.Text.Encoding.UTF8.GetString(field);
                }
                catch (Exception ex)
                {
                    buffer.Position = thisBodyPosition;
                    throw new DiffusionMessageException("Error reading from data buffer: " + ex);
                }
            }

            if (isTerminated)
            {
                // Consumes the delimiter ready for next fields / record to be read
                // Do not consume the record delimiter if no termination was found
                // as the next record is the delimiter...
                buffer.Position = (i + 1);
            }
            else
            {
                buffer.Position = i;
            }

            CheckIfFinalElement(buffer);

            return thisField;
        }

        /// <summary>
        /// This only looks at the byte before Position when Position equals Limit. An empty body,
        /// where Position equals HeaderLength, never sets a flag, so it yields null straight away
        /// with no phantom element.
        /// </summary>
        private void CheckIfFinalElement(ByteBuffer buffer)
        {
            // Check the message position
            int position = buffer.Position;
            int limit = buffer.Limit;

            // If the next position, setup to read the delimiter that is the last character
            if (position == limit && position != HeaderLength)
            {
                // Get the delimiter
                byte delimiter = buffer.Get(position - 1);

                // If the field delimiter, a final empty field will be returned
                if (delimiter == MessageBase.FIELD_DELIMITER)
                {
                    thisIsProcessingFinalEmptyField = true;
                }
                // If the record delimiter is the final one, an empty record will be returned
                else if (delimiter == MessageBase.RECORD_DELIMITER)
                {
                    thisIsProcessingFinalEmptyRecord = true;
                }
            }
        }

        #endregion

        private void PrepareForReadability()
        {
            if (!this.thisIsReadable)
            {
                this.PrepareForReading();
            }
        }

        /// <summary>
        /// Unlike the overload that takes a buffer, this does not track a trailing delimiter. A
        /// body ending in "a|" returns "a" and then null, with no empty final field.
        /// </summary>
        public string NextField()
        {
            this.PrepareForReadability();

            int i;
            int thisLimit = this.theByteBuffer.Limit;

            if (thisLimit - this.theByteBuffer.Position <= 0)
            {
                return null;
            }

            int thisBodyPosition = this.theByteBuffer.Position;
            byte element;

            for (i = thisBodyPosition; i < thisLimit; ++i)
            {
                element = this.theByteBuffer.Get(i);
                // If this is the end of the record so consume the delimiter and break
                if (element == MessageBase.FIELD_DELIMITER || element == MessageBase.RECORD_DELIMITER)
                {
                    break;
                }
            }

            int fieldLength = i - this.theByteBuffer.Position;
            byte[] field = new byte[fieldLength];
            int position = this.theByteBuffer.Position;

            try
            {
                this.theByteBuffer.Get(field);

                if (i != thisLimit)
                {
                    // Consumes the delimiter ready for next record to be read
                    this.theByteBuffer.Position = (i + 1);
                }

                return System.Text.Encoding.UTF8.GetString(field);
            }
            catch (Exception ex)
            {
                this.theByteBuffer.Position = position;
                throw new DiffusionMessageException("Error reading from data buffer", ex);
            }
        }

        /// <summary>
        /// Puts an object into this message: it is serialized with the binary formatter through
        /// the message's output stream, after the data already written.
        /// </summary>
        public void PutObject(object obj)
        {
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(this.OutputStream, obj);
        }

        #endregion

        #region classes used for streaming a message ????

        public IMessageReader Reader
        {
            get
            {
                return new MessageReaderImpl(this);
            }
        }

        public DataMessageInputStream InputStream
        {
            get
            {
                return new DataMessageInputStream(this);
            }
        }

        public DataMessageOutputStream OutputStream
        {
            get
            {
                return new DataMessageOutputStream(this);
            }
        }

        #endregion

        #region write message to http or ftp connections services

        /// <summary>
        /// Writes this message to http
        /// </summary>
        /// <param name="buffer"></param>
        public void WriteToHttpBuffer(ByteBuffer buffer)
        {
            // Force a read 
            this.CheckCharset();
            this.PrepareForReadability();

            buffer.Put(this.theByteBuffer.Get(2));
            for (int i = 4; i < this.theByteBuffer.Limit; ++i)
            {
                try
                {
                    buffer.Put(this.theByteBuffer.Get(i));
                }
                catch (Exception ex)
                {
                    throw new DiffusionMessageException("Error writing to HTTP Buffer", ex);
                }
            }
        }

        private void CheckCharset()
        {
            if (Charset != System.Text.Encoding.UTF8.WebName)
            {
                throw new DiffusionMessageException(
                    "Can not write a " + theCharset + " encoded message to HTTP - must be UTF-8");
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// The body is taken from the other message, while this message's own header bytes are kept
        /// in front of it. Whichever plain or encoded copies the source has are copied. Writing is
        /// allowed only when just a plain copy results, and reading needs a plain copy.
        /// </summary>
        public void SetBodyFromMessage(DataMessageImpl message)
        {
            try
            {             
                ByteBuffer thisHeaders = GetHeadersAsBuffer();
                int hdrLen = message.HeaderLength;

                ByteBuffer messageByteBuffer = message.theByteBuffer;
                this.theByteBuffer = messageByteBuffer != null ? this.CopyFromBuffer(thisHeaders, messageByteBuffer, hdrLen) : null;

                ByteBuffer messageEncodedByteBuffer = message.theEncodedByteBuffer;
                this.theEncodedByteBuffer = messageEncodedByteBuffer != null ? this.CopyFromBuffer(thisHeaders, messageEncodedByteBuffer, hdrLen) : null;
                if (this.theEncodedByteBuffer != null)
                {
                    MessageUtils.SetMessageEncoding(this.theEncodedByteBuffer, MessageUtils.GetMessageEncoding(messageEncodedByteBuffer));
                    MessageUtils.SetMessageLength(this.theEncodedByteBuffer, this.HeaderLength + messageEncodedByteBuffer.Limit - hdrLen);
                }

                if (this.theByteBuffer != null && this.theEncodedByteBuffer == null)
                {
                    this.thisIsWritable = true;
                }
                else
                {
                    this.thisIsWritable = false;
                }

                this.thisIsReadable = !(this.theByteBuffer == null);
            }
            catch (Exception ex)
            {
                this.ReturnBuffers();
                throw new DiffusionMessageException("Failed to set message body from another message", ex);
            }
        }

        #endregion

        #region Private Methods

        private ByteBuffer GetHeadersAsBuffer()
        {
            int hdrLen = HeaderLength;
            byte[] hdrBytes = new byte[hdrLen];
            // This copies the first HeaderLength bytes, static header included, so the copied
            // buffers start with this message's length, type and encoding bytes. The encoded copy
            // then gets its own length and encoding.
            byte[] src = this.theByteBuffer != null ? this.theByteBuffer.Bytes : this.theEncodedByteBuffer.Bytes;
            Buffer.BlockCopy(src, 0, hdrBytes, 0, hdrLen);
            return new ByteBuffer(hdrBytes);
        }

        private ByteBuffer CopyFromBuffer(
            ByteBuffer headers,
            ByteBuffer inputBuffer,
            int inputHeaderLength)
        {
            headers.Rewind();
            int hdrLen = headers.Remaining;
            // The new size is the header bytes plus the source body. For example, 12 header bytes
            // and a source with Limit 40 and header length 10 give 12 + 30 = 42.
            ByteBuffer newBuffer = new ByteBuffer(hdrLen + (inputBuffer.Limit - inputHeaderLength));

            newBuffer.Put(headers);
            MessageUtils.CopyMessageBody(
                inputBuffer,
                inputHeaderLength,
                newBuffer,
                hdrLen);

            // Moves the user buffer up to the end of the headers of the message
            newBuffer.Position = hdrLen;
            return newBuffer;
        }

        /// <summary>
        /// When SetMessageLengthOnWrite is set, the length is the one stored in the buffer that is
        /// passed in.
        /// </summary>
        private ByteBuffer GetTrimmedBuffer(ByteBufferBase buffer)
        {
            // Create a derivative buffer being the size of the messages limit
            ByteBuffer trim = new ByteBuffer();
            trim.Put(
                buffer.Bytes,
                0,
                SetMessageLengthOnWrite ? (buffer is ByteBuffer ? MessageUtils.GetMessageLength((ByteBuffer)buffer) : GetMessageLength()) : buffer.Limit,
                false);
            return trim;
        }

        /// <summary>
        /// Both buffers are handed back to the factory and the fields are set to null. The message
        /// has no content after this.
        /// </summary>
        private void ReturnBuffers()
        {
            this.ReturnBuffer();
            this.ReturnEncodedBuffer();
        }

        private void ReturnBuffer()
        {
            ByteBufferFactory.ReturnByteBuffer(theByteBuffer);
            theByteBuffer = null;
        }

        private void ReturnEncodedBuffer()
        {
            ByteBufferFactory.ReturnByteBuffer(theEncodedByteBuffer);
            theEncodedByteBuffer = null;
        }

        private static ByteBuffer CreateBufferFrom(ByteBuffer inputBuffer, int headerLength)
        {
            ByteBuffer newBuf = ByteBufferFactory.GetMessageByteBuffer();

            try
            {

                MessageUtils.CopyMessageHeader(inputBuffer, newBuf, headerLength);

                return newBuf;
            }
            catch (Exception ex)
            {
                ByteBufferFactory.ReturnByteBuffer(newBuf);
                throw new DiffusionMessageException(
                    "Error creating a new message buffer from an existing one", ex);
            }

        }

        /// <summary>
        /// A locked message can never be written again. A read-only message is decoded and its
        /// encoded copy dropped, so any later write changes the only copy.
        /// </summary>
        private void PrepareForWriting()
        {
            if (this.IsLocked)
            {
                throw new DiffusionMessageException("Message is locked");
            }

            if (this.thisIsWritable)
            {
                return;
            }

            // the message is read-only, make it writable
            this.Decode(false);

            // This message is now writable
            this.thisIsWritable = true;
        }

        private void PutByte(byte data)
        {
            int thisLimit = this.theByteBuffer.Limit;
            MessageUtils.SetMessageLength(this.theByteBuffer, thisLimit + 1);
            this.theByteBuffer.Position = thisLimit;
            this.theByteBuffer.Put(data);
        }

        /// <summary>
        /// Position is set to 0 before the length is written, so the length update happens from the
        /// start of the static header. Only after that does Position move to the old Limit for the
        /// append.
        /// </summary>
        private void PutBytes(byte[] data)
        {
            int thisLimit = this.theByteBuffer.Limit;
            this.theByteBuffer.Position = 0;
            MessageUtils.SetMessageLength(this.theByteBuffer, thisLimit + data.Length);
            this.theByteBuffer.Position = thisLimit;
            this.theByteBuffer.Put(data, true);
        }

        private void PutString(string data)
        {
            // Null and empty strings add no bytes. A field delimiter written before them still
            // stands, so they show up as empty fields.
            if (data != null && data.Length > 0)
            {
                try
                {
                    this.PutBytes(System.Text.Encoding.UTF8.GetBytes(data));
                }
                catch (Exception ex)
                {
                    throw new DiffusionMessageException("Unable to encode characters as bytes", ex);
                }
            }
        }

        /// <summary>
        /// Each byte is written through Put(byte), so it is one byte per field with field
        /// delimiters between them. On any failure, Limit and Position are restored and the
        /// exception is rethrown.
        /// </summary>
        private void PutFields(bool record, params byte[] fields)
        {
            if (fields == null)
            {
                return;
            }

            int previousLimit = this.theByteBuffer.Limit;
            int previousPosition = this.theByteBuffer.Position;

            try
            {
                // don't add a field delimiter if we have just written a record delimiter
                if (record)
                {
                    // Terminate current record
                    if (this.thisHasRecords || previousLimit > HeaderLength)
                    {
                        this.PutByte(MessageBase.RECORD_DELIMITER);
                    }
                }
                else
                {
                    // Plain fields are joined to the current record with a field delimiter, unless
                    // the data so far ends in a record delimiter.
                    byte lastByte = this.theByteBuffer.Get(previousLimit - 1);
                    if (lastByte != MessageBase.RECORD_DELIMITER)
                    {
                        this.PutByte(MessageBase.FIELD_DELIMITER);
                    }
                }

                bool prependValues = false;

                foreach (byte value in fields)
                {
                    if (prependValues)
                    {
                        this.PutByte(MessageBase.FIELD_DELIMITER);
                    }
                    else
                    {
                        prependValues = true;
                    }

                    this.Put(value);
                }

                if (record)
                {
                    this.thisHasRecords = true;
                }
            }
            catch (Exception)
            {
                this.theByteBuffer.Limit = previousLimit;
                this.theByteBuffer.Position = previousPosition;
                throw;
            }
        }

        private void PutFields(ICollection<string> fields, bool record)
        {
            if (fields == null || fields.Count == 0)
            {
                return;
            }

            int previousLimit = this.theByteBuffer.Limit;
            int previousPosition = this.theByteBuffer.Position;

            try
            {
                // don't add a field delimiter if we have just written a record delimiter

                if (record)
                {
                    // Terminate current record
                    if (this.thisHasRecords || previousLimit > HeaderLength)
                    {
                        this.PutByte(MessageBase.RECORD_DELIMITER);
                    }
                }
                else
                {
                    byte lastByte = this.theByteBuffer.Get(previousLimit - 1);
                    if (lastByte != MessageBase.RECORD_DELIMITER)
                    {
                        this.PutByte(MessageBase.FIELD_DELIMITER);
                    }
                }

                bool prependValues = false;

                foreach (string value in fields)
                {
                    if (prependValues)
                    {
                        this.PutByte(MessageBase.FIELD_DELIMITER);
                    }
                    else
                    {
                        prependValues = true;
                    }

                    this.PutString(value);
                }

                if (record)
                {
                    // This sets the message terminal position
                    this.thisHasRecords = true;
                }
            }
            catch (DiffusionMessageException)
            {
                this.theByteBuffer.Limit = previousLimit;
                this.theByteBuffer.Position = previousPosition;
            }
        }

        private void PrepareForReading()
        {
            this.Decode(true);
            this.thisIsReadable = true;
        }
        
        /// <summary>
        /// If an encoded copy already exists, it is reused. On success, further writes must decode
        /// first. When the encoder returns null, the encoding byte is reset to 0 so the plain
        /// buffer does not claim an encoding it lacks.
        /// </summary>
        public bool Encode()
        {
            if (this.theEncodedByteBuffer != null)
            {
                return true;
            }
            // sets the encoded buffer on this message
            this.theEncodedByteBuffer = Encoding.MessageEncoding.Encode(this.theByteBuffer, this.HeaderLength);
            if (this.theEncodedByteBuffer != null)
            {
                this.thisIsWritable = false;
                return true;
            }
            MessageUtils.SetMessageEncoding(this.theByteBuffer, (byte)MessageEncodingType.NONE);
            return false;
        }

        /// <summary>
        /// If a plain buffer already exists, only its stored length is refreshed from Limit. With
        /// keepEncoded set to false, the encoded copy is discarded so that writes cannot leave it
        /// stale.
        /// </summary>
        public void Decode(bool keepEncoded)
        {
            if (this.theByteBuffer != null)
            {
                MessageUtils.SetMessageLength(this.theByteBuffer, this.theByteBuffer.Limit);
                if (!keepEncoded)
                {
                    // free the encoded buffer
                    this.theEncodedByteBuffer = null;
                }
                return;
            }

            if (this.theEncodedByteBuffer == null)
            {
                throw new DiffusionMessageException("No encoded buffer to decode.");
            }
            // sets the decoded buffer on this message
            this.theByteBuffer = Encoding.MessageEncoding.Decode(this.theEncodedByteBuffer, this.HeaderLength);
            this.thisIsReadable = true;

            if (!keepEncoded)
            {
                // free the encoded buffer
                this.theEncodedByteBuffer = null;
                this.thisIsWritable = true;
            }
        }

        /// <summary>
        /// Copies a set of headers into a buffer
        /// </summary>
        /// <param name="headers"></param>
        private void CopyHeadersToBuffer(ByteBuffer buffer, params string[] headers)
        {
            // Apply headers
            bool prependValues = false;

            foreach (string header in headers)
            {
                if (prependValues)
                {
                    buffer.Put(MessageBase.FIELD_DELIMITER);
                }
                else
                {
                    prependValues = true;
                }

                byte[] newHeader;
                try
                {
                    newHeader = System.Text.Encoding.UTF8.GetBytes(header);
                }
                catch (Exception)
                {
                    // Default platform encoding as fallback.
                    newHeader = System.Text.Encoding.Default.GetBytes(header);
                }
                buffer.Put(newHeader);
            }
            buffer.Put(MessageBase.RECORD_DELIMITER);
        }

        /// <summary>
        /// Returns the buffers held by this message.
        /// </summary>
        public void Dispose()
        {
            // Clean up used resources
            this.ReturnBuffers();
        }

        #endregion
    }
}
