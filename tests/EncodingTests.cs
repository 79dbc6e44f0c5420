/*
 * Checks how message encodings are applied when a DeltaMessage is written and undone when
 * MessageToClientParser reads the bytes back. It also calls the MessageEncryption and MessageUtils
 * helpers directly. Written requests an encoding and writes for a peer with all classic
 * capabilities, and Read parses the bytes back. The encoding code is read and set at byte 5 of the
 * written buffer, and each test checks the body after a round trip.
 */
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Encoding;
using EvteNex.DiffusionCore.Messaging.Topic;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    public class EncodingTests
    {
        /// <summary>
        /// A 121-character body made of long runs, so compression shrinks it, and base64 of the
        /// a-run produces the text YWFh.
        /// </summary>
        private static readonly string Body = new string('a', 60) + "|" + new string('b', 60);

        /// <summary>A delta asking for the encoding, written for a peer that can decode everything.</summary>
        private static byte[] Written(MessageEncodingType encoding)
        {
            var delta = new DeltaMessage("T");
            delta.SetHeaders("h");
            delta.Put(Body);
            delta.SetEncoding((byte)encoding);
            // The capabilities passed here decide whether the requested encoding is applied;
            // compare the null case in EncodingIsNotAppliedForAPeerThatCannotReadIt.
            return delta.GetBufferForWriting(ConnectionCapabilities.CLASSIC_ALL_CAPABILITIES).Bytes;
        }

        private static DataMessageImpl Read(byte[] bytes)
        {
            return (DataMessageImpl)new MessageToClientParser().Unpack(new ByteBuffer(bytes), new TopicAliasMap());
        }

        [Fact]
        public void EachEncodingIsAppliedOnTheWireAndUndoneWhenRead()
        {
            var compressed = Written(MessageEncodingType.COMPRESSREQUESTED);
            var encrypted = Written(MessageEncodingType.CRYPTOREQUESTED);
            var base64 = Written(MessageEncodingType.BASE64REQUESTED);

            // On the wire, each requested code is replaced by its applied counterpart, and the
            // whole compressed message is shorter than the 121-character body alone.
            Assert.Equal((byte)MessageEncodingType.COMPRESSED, compressed[5]);
            Assert.True(compressed.Length < Body.Length);
            Assert.Equal((byte)MessageEncodingType.ENCRYPTED, encrypted[5]);
            Assert.Equal((byte)MessageEncodingType.BASE64APPLIED, base64[5]);
            Assert.Contains("YWFh", Encoding.ASCII.GetString(base64));
            foreach (var bytes in new[] { compressed, encrypted, base64 })
            {
                var message = Read(bytes);
                Assert.Equal(Body, message.AsString());
                Assert.Equal(new[] { "h" }, message.GetHeaders());
                // Writing the read message again gives the same bytes, so a message that has been
                // read keeps its applied encoding and its body.
                Assert.Equal(bytes, message.GetBufferForWriting(ConnectionCapabilities.CLASSIC_ALL_CAPABILITIES).Bytes);
            }
        }

        [Fact]
        public void EncodingIsNotAppliedForAPeerThatCannotReadIt()
        {
            var delta = new DeltaMessage("T");
            delta.Put(Body);
            delta.SetEncoding((byte)MessageEncodingType.CRYPTOREQUESTED);

            var bytes = delta.GetBufferForWriting(null).Bytes;

            // With null capabilities the requested code stays at byte 5 and the body stays plain,
            // so it reads back unchanged.
            Assert.Equal((byte)MessageEncodingType.CRYPTOREQUESTED, bytes[5]);
            Assert.Equal(Body, Read(bytes).AsString());
            // An applied code cannot be set directly on a message.
            Assert.Throws<DiffusionMessageException>(() => delta.SetEncoding((byte)MessageEncodingType.COMPRESSED));
        }

        [Fact]
        public void BodyThatDoesNotShrinkIsSentUncompressed()
        {
            var delta = new DeltaMessage("T");
            delta.Put("xy");
            delta.SetEncoding((byte)MessageEncodingType.COMPRESSREQUESTED);

            var bytes = delta.GetBufferForWriting(ConnectionCapabilities.CLASSIC_ALL_CAPABILITIES).Bytes;

            // A two-character body does not shrink under compression, so the writer falls back to
            // NONE and sends the body plain.
            Assert.Equal((byte)MessageEncodingType.NONE, bytes[5]);
            Assert.Equal("xy", Read(bytes).AsString());
        }

        [Fact]
        public void MessageEncryptionConvertsTheBodyBothWays()
        {
            var delta = new DeltaMessage("T");
            delta.Put(Body);
            var plain = new ByteBuffer(delta.GetBufferForWriting(null).Bytes);
            // HeaderLength tells the helpers where the body starts in the written bytes.
            int header = delta.HeaderLength;

            var encrypted = MessageEncryption.Encrypt(plain, header);
            var base64 = MessageEncryption.Base64Encode(plain, header);
            var decrypted = MessageEncryption.Decrypt(encrypted, header);
            var decoded = MessageEncryption.Base64Decode(base64, header);

            Assert.Equal((byte)MessageEncodingType.ENCRYPTED, encrypted[5]);
            // The first four bytes of the encrypted buffer hold its total length, which changes
            // along with the body.
            Assert.Equal(encrypted.Limit, encrypted.GetInt32(0));
            // Decoding restores the plain bytes except for the encoding byte, which Patch sets
            // back in place to 0, the value in the plain message that had no encoding set.
            Assert.Equal(plain.Bytes, Patch(decrypted.Bytes, 0));
            Assert.Equal(plain.Bytes, Patch(decoded.Bytes, 0));
            // Decrypt refuses this hand-built buffer with DiffusionMessageException.
            Assert.Throws<DiffusionMessageException>(() => MessageEncryption.Decrypt(new ByteBuffer(new byte[] { 0, 0, 0, 7, 21, 0, 0xFF }), 6));
        }

        /// <summary>The bytes with the encoding byte set to the given value.</summary>
        private static byte[] Patch(byte[] bytes, byte encoding)
        {
            bytes[5] = encoding;
            return bytes;
        }

        [Fact]
        public void MessageUtilsEncodeAndDecodeEveryEncoding()
        {
            foreach (var encoding in new[] { MessageEncodingType.CRYPTOREQUESTED, MessageEncodingType.COMPRESSREQUESTED, MessageEncodingType.BASE64REQUESTED })
            {
                var delta = new DeltaMessage("T");
                delta.Put(Body);
                delta.SetEncoding((byte)encoding);
                var plain = new ByteBuffer(delta.GetBufferForWriting(null).Bytes);
                var encoded = new ByteBuffer(0, true);
                var decoded = new ByteBuffer(0, true);

                Assert.True(MessageUtils.Encode(plain, encoded, delta.HeaderLength));
                MessageUtils.Decode(encoded, decoded, delta.HeaderLength);

                // The encoded byte is the requested code with bit 0x10 set, and Decode restores
                // the plain bytes exactly, including the encoding byte.
                Assert.Equal((byte)encoding | 0x10, encoded[5]);
                Assert.Equal(plain.Bytes, decoded.Bytes);
            }
        }
    }
}
