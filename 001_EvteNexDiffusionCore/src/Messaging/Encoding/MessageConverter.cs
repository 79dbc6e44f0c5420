/*
 * Base class for the message converters. Convert copies out the body that follows the header and
 * hands it to the subclass's DoConvert. It then builds a new buffer with the original header, an
 * updated length and encoding byte, and the converted bytes. DoConvert writes into OutputBuffer
 * and returns the count, or -1 when the conversion is not worthwhile, which makes Convert return
 * null. Reset runs after every call, whether it succeeds or fails.
 */
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{
	public abstract class MessageConverter
	{
		private readonly MessageEncodingType theTargetEncoding;

		public byte[] OutputBuffer { get; set; }

		protected MessageConverter(MessageEncodingType targetEncoding)
		{
			theTargetEncoding = targetEncoding;
		}

		public ByteBuffer Convert(ByteBuffer inputByteBuffer, int headerLength)
		{
			// The finally block restores this position, so the caller's buffer is left as it was
			// even if the conversion fails.
			int initialPosition = inputByteBuffer.Position;
			try
			{
				inputByteBuffer.Position = headerLength;
				byte[] inputBytes = new byte[inputByteBuffer.Remaining];
				inputByteBuffer.Get(inputBytes);
				int outputLength = DoConvert(inputBytes);
				// check it was worth it
				if (outputLength == -1)
				{
					return null;
				}

				// The header length is added back. For example, a 10-byte header and 40 converted
				// bytes give a 50-byte message.
				int messageLength = outputLength + headerLength;
				ByteBuffer outputBuffer = new ByteBuffer(messageLength);

				MessageUtils.CopyMessageHeader(inputByteBuffer, outputBuffer, headerLength);
				outputBuffer.Limit = messageLength;
				MessageUtils.SetMessageLength(outputBuffer, messageLength);
				MessageUtils.SetMessageEncoding(outputBuffer, (byte)theTargetEncoding);
				outputBuffer.Put(OutputBuffer, 0, outputLength);
				// Leaves the position at the start of the body.
				outputBuffer.Position = headerLength;
				return outputBuffer;
			}
			catch (System.Exception e)
			{
				throw new DiffusionMessageException("Unable to convert message in " + inputByteBuffer + " to encoding" + theTargetEncoding, e);
			}
			finally
			{
				Reset();
				inputByteBuffer.Position = initialPosition;
			}
		}

		protected abstract int DoConvert(byte[] data);
		protected abstract void Reset();
	}
}
