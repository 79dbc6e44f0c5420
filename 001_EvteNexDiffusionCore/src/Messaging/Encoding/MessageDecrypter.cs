/*
 * Decrypts a message body with FastCrypt and stamps the result with CRYPTOREQUESTED. Any
 * decryption failure becomes a DiffusionMessageException, which Convert then wraps again.
 */
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{
	public class MessageDecrypter : MessageConverter
	{
		public MessageDecrypter() : base(MessageEncodingType.CRYPTOREQUESTED)
		{
		}
		protected override int DoConvert(byte[] data)
		{
			byte[] result;

			try
			{
				result = FastCrypt.Decrypt(data);
			}
			catch (System.Exception e)
			{
				throw new DiffusionMessageException("Unable to decrypt message:", e);
			}
			OutputBuffer = result;
			return result.Length;
		}

		protected override void Reset()
		{
			OutputBuffer = null;
		}
	}
}
