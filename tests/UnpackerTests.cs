/*
 * Tests three stream unpackers by feeding known message bytes in pieces and checking that a
 * recording handler receives each whole message, in order. Delta builds the expected bytes, Feed
 * splits the stream at chosen offsets and unpacks after each piece, and Handler keeps what the
 * unpacker hands over.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.BufferUnpacker;
using EvteNex.DiffusionCore.Connection.Connectors;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    public class UnpackerTests
    {
        private class Handler : IDiffusionBufferMessageHandler
        {
            public readonly List<byte[]> Messages = new List<byte[]>();

            public MessageImpl HandleBufferMessage(ByteBuffer buffer, TopicAliasMap topicAliasMap)
            {
                // Keeps the bytes of each message the unpacker completes, so the assertions can
                // compare them with what Delta produced.
                Messages.Add(buffer.Bytes);
                return null;
            }
        }

        private static byte[] Delta(string topic, string body)
        {
            var delta = new DeltaMessage(topic);
            delta.Put(body);
            return delta.GetBufferForWriting(null).Bytes;
        }

        /// <summary>Feeds the stream in pieces cut at the given offsets, as a connection does: each piece
        /// is written into the shared buffer, which is flipped and unpacked.</summary>
        private static void Feed(IDiffusionBufferUnpacker unpacker, byte[] stream, params int[] cuts)
        {
            var buffer = new ByteBuffer();
            int start = 0;
            // Cuts are end offsets, and the stream length is added so the last piece is fed too;
            // for example, cuts 2 and 5 give pieces 0–2, 2–5 and 5–end.
            foreach (int end in cuts.Concat(new[] { stream.Length }))
            {
                buffer.Put(stream, start, end - start);
                buffer.Flip();
                unpacker.Unpack(buffer, 4);
                start = end;
            }
        }

        [Fact]
        public void LengthPrefixedStreamIsCutIntoItsMessages()
        {
            var handler = new Handler();
            var first = Delta("A", "one");
            var second = Delta("B", new string('x', 300));
            var third = Delta("C", "");

            // Each cut lands inside a message: byte 2 of the first, 10 bytes into the second and 1
            // byte into the third. Each message must therefore be rebuilt from several pieces,
            // including the third with its empty body.
            Feed(new DiffusionBufferUnpacker(handler, null), first.Concat(second).Concat(third).ToArray(),
                2, first.Length + 10, first.Length + second.Length + 1);

            Assert.Equal(new[] { first, second, third }, handler.Messages);
        }

        [Fact]
        public void ChunkedStreamIsJoinedAndCutIntoItsMessages()
        {
            var handler = new Handler();
            var first = Delta("A", "one");
            var second = Delta("B", "two");
            var both = first.Concat(second).ToArray();
            // Two chunks, each with a hex size line and a CRLF after it: the first is 0x0D = 13
            // bytes, the second holds the rest. The cuts split the size lines and the CRLF after
            // the first chunk, for example at 18, between its CR and LF.
            var chunks = Encoding.ASCII.GetBytes("0D\r\n").Concat(both.Take(13))
                .Concat(Encoding.ASCII.GetBytes("\r\n" + (both.Length - 13).ToString("X") + "\r\n")).Concat(both.Skip(13))
                .Concat(Encoding.ASCII.GetBytes("\r\n")).ToArray();

            Feed(new DiffusionChunkedBufferUnpacker(handler, null), chunks, 1, 10, 18, 19, 21);

            Assert.Equal(new[] { first, second }, handler.Messages);
        }

        [Fact]
        public void WebSocketFramesGiveTheirPayloadsAndSkipControlFrames()
        {
            var handler = new Handler();
            var small = Encoding.ASCII.GetBytes("\u0015A\u0001x");
            var large = Encoding.ASCII.GetBytes("\u0015B\u0001" + new string('y', 200));
            // WebSocket framing: 0x81 is a final text frame, 0x89 a ping with one payload byte
            // that the unpacker must skip, and length 126 means a two-byte big-endian length
            // follows, here 0 and 203.
            var frames = new byte[] { 0x81, (byte)small.Length }.Concat(small)
                .Concat(new byte[] { 0x89, 1, 9 })
                .Concat(new byte[] { 0x81, 126, 0, (byte)large.Length }).Concat(large).ToArray();

            // The cuts split the first frame header (1), the small payload (4) and the large
            // frame's extended length (11). Cut 9 falls exactly at the start of the large frame,
            // after the ping.
            Feed(new WebSocketMessageBufferUnpacker(handler, null), frames, 1, 4, 9, 11, 20);

            Assert.Equal(new[] { small, large }, handler.Messages);
        }
    }
}
