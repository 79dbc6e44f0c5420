/*
 * Encrypts and decrypts byte data with a block cipher over 32-bit words keyed by a fixed four-word
 * key. The public byte and buffer overloads pack bytes into little-endian words, run the
 * word-level Encrypt or Decrypt, then unpack. Encryption appends the plaintext length as an extra
 * word before mixing. Decryption reads that final word to drop the zero padding, and throws
 * FastCryptException when the stored length exceeds the decoded size.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// Raised in the shown code only by ToByteArray, when a decrypted length word is larger than
    /// the bytes available.
    /// </summary>
    internal class FastCryptException : Exception
    {
        public FastCryptException()
        {
        }

        public FastCryptException(string message)
            : base(message)
        {
        }

        public FastCryptException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public static class FastCrypt
    {
        // Encryption key.
        private static readonly List<uint> theKey;

        static FastCrypt()
        {
            // The mix steps pick entry (i & 3) ^ e, so the index stays within 0 to 3 and all four
            // entries get used.
            theKey = new List<uint>();
            theKey.Add(0x00000000); // placeholder key
            theKey.Add(0x00000000); // placeholder key
            theKey.Add(0x00000000); // placeholder key
            theKey.Add(0x00000000); // placeholder key
        }

        /// <summary>
        /// Reads every remaining byte of the input buffer, so the whole remainder is treated as one
        /// message.
        /// </summary>
        public static void Encrypt(ByteBuffer inputBuffer, ByteBuffer outputBuffer)
        {
            byte[] inputBytes = new byte[inputBuffer.Remaining];
            inputBuffer.Get(inputBytes);

            outputBuffer.Put(Encrypt(inputBytes), true);
        }

        /// <summary>
        /// Empty input comes back unchanged. Otherwise 5 bytes become 2 data words plus a length
        /// word, giving 12 bytes of ciphertext.
        /// </summary>
        public static byte[] Encrypt(byte[] data)
        {
            if (data.Length == 0)
            {
                return data;
            }

            return ToByteArray(Encrypt(ToUInt32Array(data, true)), false);
        }

        public static void Decrypt(ByteBuffer inputBuffer, ByteBuffer outputBuffer)
        {
            byte[] inputBytes = new byte[inputBuffer.Remaining];
            inputBuffer.Get(inputBytes);

            outputBuffer.Put(Decrypt(inputBytes), true);
        }

        public static byte[] Decrypt(byte[] data)
        {
            if (data.Length == 0)
            {
                return data;
            }

            // No length word is added on input here because the last decrypted word already holds
            // the original length.
            return ToByteArray(Decrypt(ToUInt32Array(data, false)), true);
        }

        /***************************************************************/
        /* Fast encrypt/decrypt routine                                */
        /***************************************************************/
        private static uint[] Encrypt(uint[] v)
        {
            int n = v.Length - 1;

            if (n < 1)
            {
                return v;
            }

            uint z = v[n];
            uint y = 0;
            uint sum = 0;
            // The round count shrinks as the block grows: with 3 words n is 2, so q is 6 + 52 / 3
            // = 23.
            int q = 6 + 52 / (n + 1);
            while (0 < q--)
            {
                sum += 0x9E3779B9;
                uint e = sum >> 2 & 3;
                int i;
                for (i = 0; i < n; i++)
                {
                    y = v[i + 1];
                    // C# precedence groups this as ((z>>5 ^ y<<2) + (y>>3 ^ z<<4)) ^ ((sum ^ y) +
                    // (key ^ z)). Here z is the word just updated, so each change carries forward
                    // through the array.
                    z = v[i] += (z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ (sum ^ y) + (theKey[(int)(i & 3 ^ e)] ^ z);
                }
                y = v[0];
                // After the loop i equals n, so the last word wraps around and uses v[0] as its
                // next neighbour.
                z = v[n] += (z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ (sum ^ y) + (theKey[(int)(i & 3 ^ e)] ^ z);
            }

            return v;
        }

        private static uint[] Decrypt(uint[] v)
        {
            int n = v.Length - 1;

            if (n < 1)
            {
                return v;
            }

            uint z = v[0];
            int q = 6 + 52 / (n + 1);
            // An int times a uint is computed as a long, and the cast keeps the low 32 bits. That
            // equals the wrapped sum Encrypt reached after q rounds, and the rounds are undone
            // until the sum returns to zero.
            for (uint sum = (uint)(q * 0x9E3779B9); sum != 0; sum -= 0x9E3779B9)
            {
                uint e = sum >> 2 & 3;
                int i;
                for (i = n; i > 0; i--)
                {
                    uint p = v[i - 1];
                    z = v[i] -= (p >> 5 ^ z << 2) + (z >> 3 ^ p << 4) ^ (sum ^ z) + (theKey[(int)(i & 3 ^ e)] ^ p);
                }
                uint q1 = v[n];
                // With i now 0, word 0 is restored using the last word as its neighbour, mirroring
                // the wrap-around step in Encrypt.
                z = v[0] -= (q1 >> 5 ^ z << 2) + (z >> 3 ^ q1 << 4) ^ (sum ^ z) + (theKey[(int)(i & 3 ^ e)] ^ q1);
            }

            return v;
        }


        private static uint[] ToUInt32Array(byte[] data, bool includeLength)
        {
            int n = ((data.Length & 3) == 0) ? (data.Length >> 2) : ((data.Length >> 2) + 1);

            uint[] result;
            if (includeLength)
            {
                result = new uint[n + 1];
                result[n] = (uint)data.Length;
            }
            else
            {
                result = new uint[n];
            }

            n = data.Length;
            for (int i = 0; i < n; ++i)
            {
                // Byte i lands in word i / 4 at bit offset 8 * (i % 4), so the first byte is the
                // lowest byte of its word. Unfilled high bytes stay zero.
                result[i >> 2] |= (uint)data[i] << ((i & 3) << 3);
            }

            return result;
        }

        private static byte[] ToByteArray(uint[] data, bool includeLength)
        {
            int n = data.Length << 2;
            if (includeLength)
            {
                // The last word holds the original byte length: 12 decrypted bytes with a stored 5
                // yield 5 bytes.
                int m = (int)data[data.Length - 1];
                if (m > n)
                {
                    throw new FastCryptException("FastCrypt Decrypt Error: Wrong input data.");
                }
                n = m;
            }

            byte[] result = new byte[n];
            for (int i = 0; i < n; ++i)
            {
                result[i] = (byte)(data[i >> 2] >> ((i & 3) << 3));
            }

            return result;
        }

    }
}
