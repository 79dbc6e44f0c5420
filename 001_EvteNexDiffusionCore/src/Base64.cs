using System;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Messaging;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// Standard base64 (RFC 4648) over byte arrays, strings and the remaining bytes of a buffer.
    /// </summary>
    public static class Base64
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static byte[] EncodeAsBytes(byte[] data)
        {
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(data));
        }

        public static byte[] DecodeAsBytes(byte[] data)
        {
            return Convert.FromBase64String(Encoding.ASCII.GetString(data));
        }

        /// <summary>
        /// Encodes the input's remaining bytes onto the output at its position.
        /// </summary>
        public static void Encode(ByteBuffer input, ByteBuffer output)
        {
            output.Put(EncodeAsBytes(MessageUtils.GetRemaining(input)));
        }

        /// <summary>
        /// Decodes the input's remaining bytes onto the output at its position.
        /// </summary>
        public static void Decode(ByteBuffer input, ByteBuffer output)
        {
            output.Put(DecodeAsBytes(MessageUtils.GetRemaining(input)));
        }
    }
}
