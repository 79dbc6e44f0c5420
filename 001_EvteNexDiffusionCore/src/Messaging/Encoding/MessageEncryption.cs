/*
 * Converts a message body in a single static call, without converter objects. Each public method
 * passes DoConvert a FastCrypt or Base64 function and the encoding byte to stamp. DoConvert reads
 * the bytes after the header, transforms them, and writes a new buffer holding the copied header
 * with the new length and encoding, followed by the output. Unlike MessageConverter there is no -1
 * path, so these methods either return a new buffer or throw DiffusionMessageException.
 */
using System;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{
	public static class MessageEncryption
	{
		public static ByteBuffer Encrypt(ByteBuffer inputByteBuffer, int headerLength)
		{
			try
			{
				return DoConvert(inputByteBuffer, headerLength, (byte)MessageEncodingType.ENCRYPTED, FastCrypt.Encrypt);
			}
			catch (System.Exception)
			{
				throw new DiffusionMessageException("Unable to encrypt message in " + inputByteBuffer);
			}
		}

		public static ByteBuffer Decrypt(ByteBuffer inputByteBuffer, int headerLength)
		{
			try
			{
				// The stamp pairs each operation the same way as MessageEncrypter and
				// MessageDecrypter: encrypting gives ENCRYPTED, and decrypting gives
				// CRYPTOREQUESTED.
				return DoConvert(inputByteBuffer, headerLength, (byte)MessageEncodingType.CRYPTOREQUESTED, FastCrypt.Decrypt);
			}
			catch (System.Exception)
			{
				throw new DiffusionMessageException("Unable to decrypt message in " + inputByteBuffer);
			}
		}

		public static ByteBuffer Base64Encode(ByteBuffer inputByteBuffer, int headerLength)
		{
			try
			{
				return DoConvert(inputByteBuffer, headerLength, (byte)MessageEncodingType.BASE64APPLIED, Base64.EncodeAsBytes);
			}
			catch (System.Exception)
			{
				throw new DiffusionMessageException("Unable to base64 encode message in " + inputByteBuffer);
			}

		}

		public static ByteBuffer Base64Decode(ByteBuffer inputByteBuffer, int headerLength)
		{
			try
			{
				return DoConvert(inputByteBuffer, headerLength, (byte)MessageEncodingType.BASE64REQUESTED, Base64.DecodeAsBytes);
			}
			catch (System.Exception)
			{
				throw new DiffusionMessageException("Unable to base64 decode message in " + inputByteBuffer);
			}
		}

		private static ByteBuffer DoConvert(ByteBuffer inputByteBuffer, int headerLength, byte encoding, Func<byte[], byte[]> convertFunc)
		{
			// The finally block restores this position, so the input buffer is unchanged for the
			// caller even on failure.
			int initialPosition = inputByteBuffer.Position;
			try
			{
				inputByteBuffer.Position = headerLength;

				byte[] inputBytes = new byte[inputByteBuffer.Remaining];
				inputByteBuffer.Get(inputBytes);

				// Invoke the conversion algorithm and store the results
				byte[] outputBytes = convertFunc.Invoke(inputBytes);

				// Prepare the rest of the message
				int outputLength = headerLength + outputBytes.Length;
				ByteBuffer outputBuffer = new ByteBuffer();
				MessageUtils.CopyMessageHeader(inputByteBuffer, outputBuffer, headerLength);
				// The length covers both header and output. For example, a 12-byte header with 30
				// output bytes gives 42.
				MessageUtils.SetMessageLength(outputBuffer, outputLength);
				MessageUtils.SetMessageEncoding(outputBuffer, encoding);

				// Copy output back
				outputBuffer.Limit = outputLength;
				outputBuffer.Put(outputBytes);
				return outputBuffer;
			}
			catch (System.Exception)
			{
				// Each public method catches this and rethrows its own exception, which names the
				// operation.
				throw new DiffusionMessageException("Unable to convert message in " + inputByteBuffer);
			}
			finally
			{
				inputByteBuffer.Position = initialPosition;
			}
		}
	}
}
