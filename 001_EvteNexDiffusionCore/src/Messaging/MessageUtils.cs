using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Compression;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.MessageHandling;
using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Messaging
{
	/// <summary>
	/// A collection of utility methods common to message parsing and
	/// packing.
	/// </summary>
	public static class MessageUtils
	{
		/// <summary>
		/// The human readable version of the emptyFieldDelimiterChar.
		/// </summary>
		public static string emptyFieldDisplay = "<EF>";

		/// <summary>
		/// The human readable version of the field delimiter character.
		/// </summary>
		public static string fieldDelimiterDisplay = "<FD>";

		/// <summary>
		/// The human readable version of the message delimiter character.
		/// </summary>
		public static string messageDelimiterDisplay = "<MD>";

		/// <summary>
		/// The record delimiter display
		/// </summary>
		public static string recordDelimiterDisplay = "<RD>";

		/// <summary>
		/// The empty field placeholder character.
		/// </summary>
		public static char emptyFieldDelimiterChar = (char)0x03;

		/// <summary>
		/// The field delimiter character.
		/// </summary>
		public static char fieldDelimiterChar = (char)0x02;

		/// <summary>
		/// The record delimiter character.
		/// </summary>
		public static char recordDelimiterChar = (char)0x01;

		/// <summary>
		/// The message delimiter character
		/// </summary>
		public static char messageDelimiterChar = (char)0x00;

		/// <summary>
		/// The empty field placeholder string.
		/// </summary>
		public static string emptyFieldDelimiterString = Convert.ToString(emptyFieldDelimiterChar);

		/// <summary>
		/// The string version of the field delimiter character.
		/// </summary>
		public static string fieldDelimiterString = Convert.ToString(fieldDelimiterChar);

		/// <summary>
		/// The string version of the message delimiter character.
		/// </summary>
		public static string messageDelimiterString = Convert.ToString(messageDelimiterChar);

		/// <summary>
		/// The string version of the record delimiter character.
		/// </summary>
		public static string recordDelimiterString = Convert.ToString(recordDelimiterChar);

		/// <summary>
		/// The minimum message size allowed.
		/// </summary>
		public static int minimumMaxMessageSize = 8;

		/// <summary>
		/// The message handler.
		/// </summary>
		private static MessageHandler theMessageHandler;

		/// <summary>
		/// Gets the message handler.
		/// </summary>
		/// <value>The message handler.</value>
		public static MessageHandler MessageHandler
		{
			get
			{
				// The check is made only outside the lock, so two threads may both build a
				// handler; the last assignment wins.
				// The handler is chosen again when the configured size changes, for example after a
				// server announces its own in the handshake.
				if (theMessageHandler == null || theMessageHandler.MessageLengthSize != APIProperties.GetMessageLengthSize())
				{
					lock (typeof (MessageUtils))
					{
						// The configured length-field size picks the handler: 4 and 2 have their
						// own handlers and any other value uses the 1-byte handler.
						int lengthSize = APIProperties.GetMessageLengthSize();

						if (lengthSize == 4)
						{
							theMessageHandler = new MessageHandler4();
						}
						else if (lengthSize == 2)
						{
							theMessageHandler = new MessageHandler2();
						}
						else
						{
							theMessageHandler = new MessageHandler1();
						}
					}
				}

				return theMessageHandler;
			}
		}

		#region MessageHandler Pass Throughs
		/// <summary>
		/// Gets the maximum maximum size of the message.
		/// </summary>
		/// <returns></returns>
		public static int GetMaximumMaximumMessageSize()
		{
			return MessageHandler.GetMaximumMaximumMessageSize();
		}

		/// <summary>
		/// Gets the minimum maximum size of the message.
		/// </summary>
		/// <returns></returns>
		public static int GetMinimumMaximumMessageSize()
		{
			return MessageHandler.MinimumMaximumMessageSize;
		}

		/// <summary>
		/// Gets the static length of the header.
		/// </summary>
		/// <returns></returns>
		public static int GetStaticHeaderLength()
		{
			return MessageHandler.StaticHeaderLength;
		}

		/// <summary>
		/// Gets the size of the length of the message.
		/// </summary>
		/// <returns></returns>
		public static int GetMessageLengthSize()
		{
			return MessageHandler.MessageLengthSize;
		}

		/// <summary>
		/// Translates a human readable string to its internal string equivalent
		/// </summary>
		/// <param name="message">The human readable string</param>
		/// <returns>The internal string</returns>
        public static string StringToInternalFormat(string message)
        {
            if (message == null)
            {
                return string.Empty;
            }

            // Field markers are replaced before the others, in fixed order; null input gives an
            // empty string.
            string replaced = message.Replace(fieldDelimiterDisplay, fieldDelimiterString);
            replaced = replaced.Replace(recordDelimiterDisplay, recordDelimiterString);
            replaced = replaced.Replace(emptyFieldDisplay, emptyFieldDelimiterString);
            
            // "<MD>" becomes the NUL delimiter here, but StringToDisplayFormat does not turn NUL
            // back into "<MD>", so the round trip is one-way for that marker.
            return replaced.Replace(messageDelimiterDisplay, messageDelimiterString);
        }

        /// <summary>
        /// Translates string containing delimiter character into human readable format
        /// </summary>
        /// <param name="message">The message to convert</param>
        /// <returns>The human readable form of the message</returns>
        public static string StringToDisplayFormat(string message)
        {
            // Unlike StringToInternalFormat there is no null check, so null input throws.
            string replaced = message.Replace(fieldDelimiterString, fieldDelimiterDisplay);
            replaced = replaced.Replace(emptyFieldDelimiterString, emptyFieldDisplay);
            
            return replaced.Replace(recordDelimiterString, recordDelimiterDisplay);
        }

		/// <summary>
		/// Gets the length of a message contained in a ByteBuffer
		/// </summary>
		/// <param name="buffer">The ByteBuffer</param>
		/// <returns>The length of the message reflected by the bytes in the Buffer</returns>
		public static int GetMessageLength(ByteBuffer buffer)
		{
			// Value is read directly, so a handler result without a value throws.
			return MessageHandler.GetMessageLength(buffer).Value;
		}

		/// <summary>
		/// Set the length of a message in the Buffer
		/// </summary>
		/// <param name="buffer">The ByteBuffer</param>
		/// <param name="length">The length of the Buffer</param>
        public static void SetMessageLength(ByteBuffer buffer, int length)
        {
            MessageHandler.SetMessageLength(buffer, length);
        }

        /// <summary>
        /// Set the message type in the Buffer
        /// </summary>
        /// <param name="buffer">The ByteBuffer</param>
        /// <param name="type">The DiffusionMessageType</param>
        public static void SetMessageType(ByteBuffer buffer, DiffusionMessageType type)
        {
            MessageHandler.SetMessageType(buffer, (byte)type);
        }

		/// <summary>
		/// return the message type from a byte buffer
		/// </summary>
		/// <param name="buffer">A bytebuffer containing a message</param>
		/// <returns>A message type The message type</returns>
        public static DiffusionMessageType GetMessageType(ByteBuffer buffer)
        {
            return (DiffusionMessageType)MessageHandler.GetMessageType(buffer).Value;
        }

        /// <summary>
        /// return the type identifier of an byte message type
        /// </summary>
        /// <param name="type">type identifier</param>
        /// <returns>Type Id</returns>
        public static string GetMessageType(byte type)
        {
            return ((DiffusionMessageType)type).ToString();
        }

		/// <summary>
		/// Set the message encoding in the Buffer
		/// </summary>
		/// <param name="buffer">The ByteBuffer</param>
		/// <param name="encoding">The encoding</param>
		public static void SetMessageEncoding(ByteBuffer buffer, byte encoding)
		{
			MessageHandler.SetMessageEncoding(buffer, encoding);
		}

		/// <summary>
		/// Get the message encoding type from a buffer
		/// </summary>
		/// <param name="buffer">A buffer containing a message</param>
		/// <returns>The encoding type used to encode the message</returns>
		public static byte GetMessageEncoding(ByteBuffer buffer)
		{
			return MessageHandler.GetMessageEncoding(buffer).Value;
		}

        /// <summary>
        /// return the encoding identifier of a message encoding type
        /// </summary>
        /// <param name="encoding">encoding type</param>
        /// <returns>Encoding Id</returns>
        public static string GetMessageEncoding(byte encoding)
        {
            return ((MessageEncodingType)encoding).ToString();
        }

        /// <summary>
        /// Decode the input ByteBuffer and wrap it in an output ByteBuffer
        /// </summary>
        /// <param name="input">The input ByteBuffer containing an encoded message</param>
        /// <param name="output">The output ByteBuffer containing a decoded message</param>
        /// <param name="headerLength">The header length lets us know where the encoded part begins</param>
        /// <exception cref="DiffusionMessageException">Unable to decrypt message</exception>
        public static void Decode(ByteBuffer input, ByteBuffer output, int headerLength)
        {
            // The encoding is read before the header copy, while input still holds the encoded
            // header.
            byte encoding = GetMessageEncoding(input);
            CopyMessageHeader(input, output, headerLength);
            input.Position = headerLength;
            // Output is opened to its full capacity so the decoder can write past the copied
            // header.
            output.Limit = output.Capacity;

            switch (encoding)
            {
                // These are the encoded forms of the requested encodings that Encode handles below.
                case (byte)MessageEncodingType.COMPRESSED:
                    try
                    {
                        CompressionFactory.Inflate(input, output);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    break;
                case (byte)MessageEncodingType.ENCRYPTED:
                    try
                    {
                        FastCrypt.Decrypt(input, output);
                    }
                    catch (DecryptException)
                    {
                        throw new DiffusionMessageException("Unable to decrypt message");
                    }
                    break;
                case (byte)MessageEncodingType.BASE64APPLIED:
                    Base64.Decode(input, output);
                    break;
                default:
                    // Any other byte, including an unencoded message, is rejected.
                    throw new DiffusionMessageException("Message not encoded");
            }

            // After decoding, Position marks the end of the written data, so it becomes both the
            // limit and the stored message length.
            output.Limit = output.Position;
            SetMessageLength(output, output.Position);
            // The header's encoding byte is switched to the matching decoded value, so the output
            // is not decoded twice.
            SetMessageEncoding(output, ByteEncoding.DecodedEncoding(encoding));
        }

		/// <summary>
		/// Encode the ByteBuffer
		/// </summary>
		/// <param name="input">The ByteBuffer to encode</param>
        /// <param name="output">The output buffer into which we are encoding</param>
        /// <param name="headerLength">The length of the header so we know where the payload begins</param>
        /// <returns>Whether the message was encoded or not</returns>
        /// <exception cref="DiffusionMessageException">Message already encoded</exception>
        /// <exception cref="DiffusionMessageException">Unable to encode message</exception>
		public static bool Encode(ByteBuffer input, ByteBuffer output, int headerLength)
		{
			var encoding = GetMessageEncoding(input);

			// Messages with no encoding are left alone and output is untouched.
			if (ByteEncoding.IsNoEncoding(encoding))
			{
				return false;
			}
            
            // The header is copied before encoding and later patched with the new length and
            // encoding.
            CopyMessageHeader(input, output, headerLength);
            input.Position = headerLength;
            output.Limit = output.Capacity;

            try
            {
				switch (encoding)
				{
					case (byte)MessageEncodingType.COMPRESSREQUESTED:
						try
						{
							CompressionFactory.Deflate(input, output);
						}
                        catch (NotCompressedException)
                        {
                            // the message is not compressed due to its size, simply return false because
                            // we don't need to indicate that this message needs to be encoded                            
                            return false;
                        }
						break;
					case (byte)MessageEncodingType.CRYPTOREQUESTED:
                        FastCrypt.Encrypt(input, output);
						break;
					case (byte)MessageEncodingType.BASE64REQUESTED:
						Base64.Encode(input, output);
						break;
					default:
						// Any value other than the three requested encodings is treated as already encoded.
						throw new DiffusionMessageException("Message already encoded");
                }
            }
            catch (Exception e)
            {
                // This also wraps the "already encoded" exception above, so callers see it as its
                // inner exception.
                throw new DiffusionMessageException("Unable to encode message", e);
            }

            // Same rule as Decode: the write position becomes both the limit and the length.
            output.Limit = output.Position;
            SetMessageLength(output, output.Position);
            SetMessageEncoding(output, ByteEncoding.EncodedEncoding(encoding));

            return true;
		}

		/// <summary>
		/// Copies the message header from one byte buffer to another
		/// </summary>
		/// <param name="input">The input buffer containing the header</param>
		/// <param name="output">The destination byte buffer</param>
        /// <param name="headerLength">The length of the header that we want to copy</param>
		/// <exception cref="DiffusionMessageException">Error copying message header</exception>
        public static void CopyMessageHeader(ByteBuffer input, ByteBuffer output, int headerLength)
        {
            try
            {
                // The limit is set first so the indexed Put calls stay within bounds.
                output.Limit = headerLength;
                
                for (int i = 0; i < headerLength; i++)
                {
                    // Absolute Get and Put leave the input position unchanged.
                    output.Put(i, input.Get(i));
                }

                // Output is left positioned just after the header, ready for the body.
                output.Position = headerLength;
            }
            catch (Exception e)
            {
                throw new DiffusionMessageException("Error copying message header", e);
            }
        }

        /// <summary>
        /// Copies the message header and the body from an input buffer to an output buffer
        /// </summary>
        /// <param name="inputBuffer">The input buffer containing our header and body</param>
        /// <param name="inputHeaderLength">The input header length</param>
        /// <param name="buffer">The output buffer to paste the header and body into</param>
        /// <param name="headerLength">The header length</param>
        /// <exception cref="DiffusionMessageException">Unable to copy message body</exception>
        public static void CopyMessageBody(ByteBuffer inputBuffer, int inputHeaderLength, ByteBuffer buffer, int headerLength)
        {
            int position = inputBuffer.Position;

            try
            {
                // Example: a 10-byte input header with limit 50 and a 6-byte output header gives 6
                // + 40 = 46.
                int totalLength = headerLength + (inputBuffer.Limit - inputHeaderLength);
                SetMessageLength(buffer, totalLength);
                inputBuffer.Position = inputHeaderLength;
                buffer.Position = headerLength;
                // Put copies from the input's position to its limit into the output after its
                // header.
                buffer.Put(inputBuffer);
                SetMessageEncoding(buffer, GetMessageEncoding(inputBuffer));
            }
            catch (Exception e)
            {
                throw new DiffusionMessageException("Unable to copy message body", e);
            }
            finally
            {
                // The caller's input position is restored even if the copy fails.
                inputBuffer.Position = position;
            }
        }

        /// <summary>
        /// Gets the body of the message from a ByteBuffer
        /// </summary>
        /// <param name="buffer">The ByteBuffer containing the message</param>
        /// <returns>The byte array containing the message body</returns>
        public static byte[] GetRemaining(ByteBuffer buffer)
        {
            // Reads everything from position to limit and moves the position to the limit; an
            // exhausted buffer gives an empty array.
            var data = new byte[buffer.Limit - buffer.Position];
            buffer.Get(data);
            return data;
        }

		/// <summary>
		/// Gets a string until a delimiter is found
		/// </summary>
		/// <param name="buffer">The buffer containing the message</param>
		/// <param name="delim">The delimiter to read up until</param>
		/// <returns>The string read up until the delimiter</returns>
        public static string GetUntil(ByteBuffer buffer, byte delim)
        {
            // The delimiter is consumed but not returned; with no delimiter the read runs past the
            // limit and throws.
            var output = new StringBuilder(buffer.Remaining);
            
            while (true)
            {
                var b = buffer.Get();

                if (b == delim)
                {
                    break;
                }

                // Each byte is cast straight to a char, so multi-byte UTF-8 text is not decoded
                // here, unlike SplitUntil.
                output.Append((char)b);
            }

            return output.ToString();
        }

		/// <summary>
		/// Splits the string until a delimiter is found
		/// </summary>
		/// <param name="buffer">The buffer containing the message</param>
		/// <param name="splitDelim">The delimiter used to split the message into fields</param>
		/// <param name="untilDelim">The delimiter to stop reading at</param>
		/// <returns>An array of strings resulting from splitting the contents of the message</returns>
		public static string[] SplitUntil(ByteBuffer buffer, byte splitDelim, byte untilDelim)
		{
			var headers = new List<string>();

			byte b;

			do
			{
				var headerStart = buffer.Position;

				do
				{
					// Stops at either delimiter or at the last byte, whichever comes first.
					b = buffer.Get();
				} while (buffer.HasRemaining && b != untilDelim && b != splitDelim);

				// if we're finding headers, lose the delim char
				var headerLength = buffer.Position - headerStart;

				// The delimiter is dropped from the field; the last field without a delimiter
				// keeps all its bytes.
				if (b == untilDelim || b == splitDelim)
				{
					headerLength--;
				}

				var headerBytes = new byte[headerLength];
				// The buffer is rewound so the field bytes can be read into one array.
				buffer.Position = headerStart;
				buffer.Get(headerBytes);

				try
				{
					// A decoding failure is logged and the field is skipped, so later fields shift
					// down an index.
					headers.Add(System.Text.Encoding.UTF8.GetString(headerBytes));
				}
				catch (Exception ex)
				{
					LogService.Error("Problem splitting message: " + ex);
				}

				if (!buffer.HasRemaining)
				{
					break;
				}

				// Move past the delimiter
				buffer.Get();

			} while (buffer.HasRemaining && b != untilDelim);

			return headers.ToArray();
        }

        /// <summary>
        /// Calculates the message capacity.
        /// </summary>
        /// <param name="topicName">Name of the topic.</param>
        /// <param name="dataCapacity">The data capacity.</param>
        /// <returns></returns>
        public static int CalculateMessageCapacity(string topicName, int dataCapacity)
        {
            // Example: a static header of 5, topic "abc" and data capacity 20 give 5 + 3 + 20 + 1
            // = 29; the extra byte is a delimiter.
            return GetStaticHeaderLength() + topicName.Length + dataCapacity + 1;
        }

        /// <summary>
        /// Calculates the initial size of the message.
        /// </summary>
        /// <param name="capacity">The capacity.</param>
        /// <param name="headers">The headers.</param>
        /// <returns></returns>
        public static int CalculateInitialMessageSize(int capacity, params string[] headers)
        {                        
            // The fixed 5 bytes of slack are added before any header lengths.
            int initialSize = GetStaticHeaderLength() + capacity + 5;

            if (headers != null)
            {
                //add one byte per header as delimiters
                initialSize = headers.Aggregate(initialSize, (current, header) => current + header.Length + 1);
            }

            return initialSize;
        }
        #endregion
    }
}
