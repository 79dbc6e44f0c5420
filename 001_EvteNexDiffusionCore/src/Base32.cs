using System.Text;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// Base32 text (the RFC 4648 alphabet, without padding), used to make short names such as topic
    /// aliases from numbers.
    /// </summary>
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string ToBase32String(byte[] data)
        {
            var result = new StringBuilder((data.Length * 8 + 4) / 5);
            int bits = 0;
            int value = 0;
            foreach (byte b in data)
            {
                value = (value << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    result.Append(Alphabet[(value >> bits) & 0x1F]);
                }
            }
            if (bits > 0)
            {
                result.Append(Alphabet[(value << (5 - bits)) & 0x1F]);
            }
            return result.ToString();
        }
    }
}
