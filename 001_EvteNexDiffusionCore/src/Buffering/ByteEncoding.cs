using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Buffering
{
    /// <summary>
    /// Reads the encoding byte of a message: a "requested" value (encrypt, compress, base64) marks a
    /// plain body that is to be encoded, and its "applied" value marks a body that has been.
    /// </summary>
    public static class ByteEncoding
    {
        /// <summary>
        /// Applied values are the requested ones with this bit set, for example 0x02 and 0x12.
        /// </summary>
        private const byte AppliedBit = 0x10;

        public static bool IsNoEncoding(byte encoding)
        {
            return encoding == (byte)MessageEncodingType.NONE;
        }

        /// <summary>
        /// True for a value that a plain body may carry: none or one of the requests.
        /// </summary>
        public static bool IsValidUnencodedValue(byte encoding)
        {
            return encoding <= (byte)MessageEncodingType.BASE64REQUESTED;
        }

        public static bool IsEncodingNeeded(byte encoding)
        {
            return encoding >= (byte)MessageEncodingType.CRYPTOREQUESTED && encoding <= (byte)MessageEncodingType.BASE64REQUESTED;
        }

        public static bool IsEncoded(byte encoding)
        {
            return encoding >= (byte)MessageEncodingType.ENCRYPTED && encoding <= (byte)MessageEncodingType.BASE64APPLIED;
        }

        /// <summary>
        /// The applied value for a request; any other value is returned as it is.
        /// </summary>
        public static byte EncodedEncoding(byte encoding)
        {
            return IsEncodingNeeded(encoding) ? (byte)(encoding | AppliedBit) : encoding;
        }

        /// <summary>
        /// The request for an applied value; any other value is returned as it is.
        /// </summary>
        public static byte DecodedEncoding(byte encoding)
        {
            return IsEncoded(encoding) ? (byte)(encoding & ~AppliedBit) : encoding;
        }

        /// <summary>
        /// Whether a connection with the given capabilities can read a body with this encoding: a
        /// plain body always, an encoded one only when the connection says it can decode it.
        /// </summary>
        public static bool IsCompatibleWith(byte encoding, ConnectionCapabilities capabilities)
        {
            if (!IsEncoded(encoding))
            {
                return true;
            }
            if (capabilities == null)
            {
                return false;
            }
            switch ((MessageEncodingType)encoding)
            {
                case MessageEncodingType.ENCRYPTED:
                    return capabilities.CanEncrypt;
                case MessageEncodingType.COMPRESSED:
                    return capabilities.CanCompress;
                default:
                    return capabilities.CanBase64;
            }
        }
    }
}
