/*
 * Encrypts a message body with FastCrypt and stamps the result with ENCRYPTED. The returned length
 * is the ciphertext length.
 */
using EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{

	public class MessageEncrypter : MessageConverter
	{
		public MessageEncrypter() : base(MessageEncodingType.ENCRYPTED)
		{
		}
		protected override int DoConvert(byte[] data)
		{
			byte[] result = FastCrypt.Encrypt(data);

			OutputBuffer = result;
			return result.Length;
		}

		protected override void Reset()
		{
			OutputBuffer = null;
		}
	}
}
