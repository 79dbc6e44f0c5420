/*
 * Round-trip tests for the message wire format. Messages are built, serialised with
 * GetBufferForWriting, and read back by the client parser, by the parser for messages coming from
 * clients, by the event publisher parser or by the WebSocket parser. Some tests instead hand-build
 * frames with Frame and feed them straight to a parser. Topic aliases pass through a TopicAliasMap
 * that must be shared across successive Unpack calls. The cases covered are acks, pings, fetch,
 * credentials, topic status, fragments, field and record reading, and object and byte bodies, plus
 * the types each parser refuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Fragmentation;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Services;
using EvteNex.DiffusionCore.Messaging.Topic;
using Xunit;
using Record = EvteNex.DiffusionCore.Messaging.Record;

namespace EvteNex.DiffusionCore.Tests
{
    public class MessageTests
    {
        /// <summary>A wire frame (4-byte length, type, encoding 0) around the text, where '|' is a field
        /// and '~' a record delimiter.</summary>
        private static ByteBuffer Frame(DiffusionMessageType type, string text)
        {
            var body = Encoding.UTF8.GetBytes(text.Replace('|', '\u0002').Replace('~', '\u0001'));
            var buffer = new ByteBuffer();
            // The length counts the 6 header bytes as well as the body. For example, a "T~x" body
            // of 3 bytes gives 9.
            buffer.Put(body.Length + 6);
            buffer.Put((byte)type);
            buffer.Put((byte)MessageEncodingType.NONE);
            buffer.Put(body);
            // Flip turns the written buffer round so the parser reads it from its first byte.
            buffer.Flip();
            return buffer;
        }

        private static MessageImpl ToClient(MessageImpl message, TopicAliasMap map = null)
        {
            // Each call gets a fresh alias map unless the caller passes one to share.
            return new MessageToClientParser().Unpack(new ByteBuffer(message.GetBufferForWriting(null).Bytes), map ?? new TopicAliasMap());
        }

        private static MessageImpl FromClient(MessageImpl message)
        {
            // No alias map is passed here.
            return new MessageFromClientParser().Unpack(new ByteBuffer(message.GetBufferForWriting(null).Bytes), null);
        }

        [Fact]
        public void DeltaWithHeadersFieldsAndRecordsIsReadBackByTheClientParser()
        {
            var delta = new DeltaMessage("A/B", 100, null, true);
            delta.SetHeaders("h1");
            delta.PutFields(new[] { "f1", "f2" });
            delta.PutRecord("r1", "r2");

            var bytes = delta.GetBufferForWriting(null).Bytes;
            var parsed = (TopicMessageImpl)new MessageToClientParser().Unpack(new ByteBuffer(bytes), new TopicAliasMap());

            Assert.IsType<DeltaMessage>(parsed);
            Assert.Equal("A/B", parsed.TopicName);
            Assert.Equal(new[] { "h1" }, parsed.GetHeaders());
            Assert.Equal(new[] { "f1", "f2" }, parsed.NextRecord().GetFields());
            Assert.Equal(new[] { "r1", "r2" }, parsed.NextRecord().GetFields());
            // NextRecord returns null once both records have been read.
            Assert.Null(parsed.NextRecord());
            // AsFields counts the fields of all records, f1, f2, r1 and r2, but not the header.
            Assert.Equal(4, parsed.AsFields().Count);
        }

        [Fact]
        public void LoadWithRecordsIsReadBackAsRecordsAndString()
        {
            var load = new TopicLoadMessage("T", 0);
            load.SetHeaders("u1", "u2");
            load.PutRecords(new Record("a", "b"), new Record("c"));

            var parsed = (TopicMessageImpl)ToClient(load);

            Assert.True(parsed.IsTopicLoad);
            Assert.Equal(new[] { "u1", "u2" }, parsed.GetHeaders());
            // Each record's fields are joined with '|' so the records can be compared as plain
            // strings.
            Assert.Equal(new[] { "a|b", "c" }, parsed.AsRecords().Select(r => string.Join("|", r.GetFields())));
            Assert.Equal("a\u0002b\u0001c", parsed.AsString());
        }

        [Fact]
        public void LoadWithAnAliasMapsItSoLaterDeltasByAliasGetTheName()
        {
            var map = new TopicAliasMap();
            var parser = new MessageToClientParser();

            // "!7" after the topic name gives the load alias 7, which is recorded in the shared
            // map.
            var load = (TopicMessageImpl)parser.Unpack(Frame(DiffusionMessageType.Load, "Q/R!7~x"), map);
            // This delta names its topic only by alias, so it resolves through the map that the
            // load filled.
            var delta = (TopicMessageImpl)parser.Unpack(Frame(DiffusionMessageType.Delta, "!7~y"), map);

            Assert.Equal("Q/R", load.TopicName);
            Assert.Equal("Q/R", delta.TopicName);
            Assert.Equal("y", delta.AsString());
            // Alias 8 was never loaded, so it is rejected.
            Assert.Throws<DiffusionMessageException>(() => parser.Unpack(Frame(DiffusionMessageType.Delta, "!8~y"), map));
        }

        [Fact]
        public void MessageRequiringAckCarriesItsIdAndTheAckReturnsIt()
        {
            var delta = new DeltaMessage("T");
            // Ack is required before serialising, so the written message carries an ack id.
            delta.AckRequired = true;
            delta.SetHeaders("u");
            delta.Put("d");

            // The client parser turns an ack-requiring delta into DeltaMessageAck.
            var parsed = (DeltaMessageAck)ToClient(delta);
            var atServer = (TopicMessageImpl)FromClient(delta);
            // This builds the acknowledgement a client would send back from the received id and
            // reads it as the server would.
            var ack = (AckMessage)FromClient(new AckMessage(parsed.AckId));

            Assert.Equal(delta.AckId, parsed.AckId);
            Assert.False(string.IsNullOrEmpty(parsed.AckId));
            Assert.Equal("d", parsed.AsString());
            Assert.Equal(parsed.AckId, ack.AckId);
            // The same message read on the server side keeps its ack flag, id and headers.
            Assert.True(atServer.IsAckRequired());
            Assert.Equal(delta.AckId, atServer.AckId);
            Assert.Equal(new[] { "u" }, atServer.GetHeaders());

            var load = new TopicLoadMessage("L", 0);
            load.AckRequired = true;
            var loadAck = (TopicLoadMessageAck)ToClient(load);
            Assert.Equal("L", loadAck.TopicName);
            Assert.Equal(load.AckId, loadAck.AckId);
            // Each message gets its own ack id.
            Assert.NotEqual(parsed.AckId, loadAck.AckId);
        }

        [Fact]
        public void PingsKeepTheirTimestampAndQueueSize()
        {
            // The time is beyond the 32-bit range, which checks that the full long survives.
            var serverPing = (ServerPingMessageImpl)ToClient(new ServerPingMessageImpl(1234567890123L, 5));
            var clientPing = (ClientPingMessageImpl)FromClient(new ClientPingMessageImpl(42L));

            Assert.Equal(1234567890123L, serverPing.CreationTime);
            Assert.Equal(5, serverPing.QueueSize);
            Assert.Equal(42L, clientPing.CreationTime);
            Assert.Throws<DiffusionMessageException>(() => new MessageToClientParser().Unpack(Frame(DiffusionMessageType.PingClient, "x~"), null));
        }

        [Fact]
        public void FetchRequestAndReplyCarryTopicsAndHeaders()
        {
            var fetch = (FetchMessage)FromClient(new FetchMessage(new TopicSet("a", "b/c"), new List<string> { "h" }));
            // In "a|h~data" the first record is the topic and its header, and the second record is
            // the data.
            var reply = (TopicMessageImpl)new MessageToClientParser().Unpack(Frame(DiffusionMessageType.FetchReply, "a|h~data"), new TopicAliasMap());

            Assert.Equal(new[] { "a", "b/c" }, fetch.Topics.Topics);
            Assert.Equal(new[] { "h" }, fetch.GetHeaders());
            Assert.True(reply.IsFetchReply);
            Assert.Equal("a", reply.TopicName);
            Assert.Equal("data", reply.AsString());
        }

        [Fact]
        public void CredentialsAreSentAndTheirRejectionRead()
        {
            var sent = (CredentialsMessage)FromClient(new CredentialsMessage(new Credentials("user", "pass")));
            // Only the user name of a rejection is checked; the password here is empty.
            var rejected = (CredentialsRejectedMessage)ToClient(new CredentialsRejectedMessage(new Credentials("user", "")));

            Assert.Equal("user", sent.Credentials.UserName);
            Assert.Equal("pass", sent.Credentials.Password);
            Assert.Equal("user", rejected.Credentials.UserName);
        }

        [Fact]
        public void TopicStatusGivesRemovalAndAlias()
        {
            // The alias keeps its '!' prefix in TopicAlias, and the "R" field maps to
            // TopicRemoved.
            var status = (TopicStatusMessage)new MessageToClientParser().Unpack(Frame(DiffusionMessageType.TopicStatus, "a/b!3|R~"), null);

            Assert.Equal("a/b", status.TopicName);
            Assert.Equal("!3", status.TopicAlias);
            Assert.Equal(TopicStatus.TopicRemoved, status.Status);
        }

        [Fact]
        public void SubscribeAndCloseFromTheClientAreRead()
        {
            // An add message comes back as a TopicControlMessage, with IsAdd telling an add apart
            // from other controls.
            var add = (TopicControlMessage)FromClient(new TopicAddMessage(new TopicSet("x", "y")));

            Assert.True(add.IsAdd);
            Assert.Equal(new[] { "x", "y" }, add.TopicSet.Topics);
            Assert.IsType<CloseRequestMessage>(FromClient(new CloseRequestMessage()));
            // A Load frame arriving from a client is not accepted.
            Assert.Throws<InboundMessageException>(() => new MessageFromClientParser().Unpack(Frame(DiffusionMessageType.Load, "T~"), null));
        }

        [Fact]
        public void EventPublisherParserTakesDeltasAndCommandsOnly()
        {
            var parser = new MessageToEventPublisherParser();

            var delta = (DeltaMessage)parser.Unpack(Frame(DiffusionMessageType.Delta, "T~x"), null);
            // In "T|C~p" the first record is the topic and the command, and the second record is
            // the body.
            var command = (CommandMessage)parser.Unpack(Frame(DiffusionMessageType.Command, "T|C~p"), null);

            Assert.Equal("x", delta.AsString());
            Assert.Equal("C", command.Command);
            Assert.IsType<CloseRequestMessage>(parser.Unpack(Frame(DiffusionMessageType.Close, ""), null));
            Assert.Throws<InboundMessageException>(() => parser.Unpack(Frame(DiffusionMessageType.Load, "T~x"), null));
        }

        [Fact]
        public void UnknownTypeAndShortBufferAreRejected()
        {
            var parser = new MessageToClientParser();

            // 122 is not a type this parser knows, so it raises InboundMessageException, the same
            // as for refused types.
            Assert.Throws<InboundMessageException>(() => parser.Unpack(Frame((DiffusionMessageType)122, "T~"), null));
            // Three bytes cannot hold the 4-byte length.
            Assert.Throws<DiffusionMessageException>(() => parser.Unpack(new ByteBuffer(new byte[] { 0, 0, 0 }), null));
        }

        [Fact]
        public void ReaderWalksFieldsAcrossRecordsAndEndsWithTheTrailingEmptyField()
        {
            // The body "a|b~c|" has records "a|b" and "c|". The trailing delimiter yields a final
            // empty field.
            var message = (TopicMessageImpl)new MessageToClientParser().Unpack(Frame(DiffusionMessageType.Delta, "T~a|b~c|"), new TopicAliasMap());
            var reader = message.Reader;

            var fields = new List<string>();
            string field;
            // NextField crosses record boundaries and returns null only at the end of the body.
            while ((field = reader.NextField()) != null)
            {
                fields.Add(field);
            }

            Assert.Equal(new[] { "a", "b", "c", "" }, fields);
            // Rewind sends the reader back to the first record.
            reader.Rewind();
            Assert.Equal(new[] { "a", "b" }, reader.NextRecord().GetFields());
            // The message's own NextField still gives "a" after the reader has moved past the
            // first record, so it does not follow that reader's position.
            Assert.Equal("a", message.NextField());
        }

        [Fact]
        public void FragmentsAreReassembledIntoTheMessage()
        {
            var delta = new DeltaMessage("F/G", 0);
            delta.SetHeaders("uh");
            delta.Put(new string('z', 25));
            // With fragments of 10, the 25-character body is split into the 3 fragments asserted
            // below.
            delta.FragmentSize = 10;
            delta.Fragment();

            var helper = new ClientFragmentedMessageHelper();
            ITopicMessage whole = null;
            // Fragments are fed in reverse order. The check at the top of the loop shows the
            // helper returns null until it holds every fragment, and only then returns the whole
            // message.
            foreach (var fragment in delta.Fragments.Cast<TopicMessageImpl>().Reverse())
            {
                Assert.Null(whole);
                whole = helper.AddFragment((ITopicMessage)ToClient(fragment));
            }

            Assert.Equal(3, delta.Fragments.Count);
            Assert.IsType<DeltaMessage>(whole);
            Assert.Equal("F/G", whole.TopicName);
            Assert.Equal(new[] { "uh" }, whole.GetHeaders());
            Assert.Equal(new string('z', 25), whole.AsString());
        }

        [Fact]
        public void WebSocketPayloadsAreParsed()
        {
            var parser = new WebSocketMessageToClientParser();
            // WebSocket payloads have no length or encoding header, and their first character is
            // the message type.
            Func<string, ByteBuffer> payload = text =>
                new ByteBuffer(Encoding.UTF8.GetBytes(text.Replace('|', '\u0002').Replace('~', '\u0001')));

            var delta = (DeltaMessage)parser.Unpack(payload("\u0015T|h~a|b"), new TopicAliasMap());
            // "12|3" gives creation time 12 and queue size 3.
            var ping = (ServerPingMessageImpl)parser.Unpack(payload("\u001812|3~"), null);
            var ack = (AckMessage)parser.Unpack(payload("\u00209~"), null);
            var status = (TopicStatusMessage)parser.Unpack(payload("\u0023a/b!3|R"), null);
            var cancel = (CancelFragmentedMessage)parser.Unpack(payload("\u0030c1~"), null);

            Assert.Equal("T", delta.TopicName);
            Assert.Equal(new[] { "h" }, delta.GetHeaders());
            Assert.Equal(new[] { "a", "b" }, delta.AsFields());
            // MessageLength equals the limit of the buffer written back out.
            Assert.Equal(delta.GetBufferForWriting(null).Limit, delta.MessageLength);
            Assert.Equal(12L, ping.CreationTime);
            Assert.Equal(3, ping.QueueSize);
            Assert.Equal("9", ack.AckId);
            Assert.Equal("a/b", status.TopicName);
            Assert.Equal(TopicStatus.TopicRemoved, status.Status);
            Assert.Equal("c1", cancel.CorrelationId);
            // A Load payload is refused by this parser.
            Assert.Throws<InboundMessageException>(() => parser.Unpack(payload("\u0016T~"), null));
        }

        [Fact]
        public void ObjectsAndBytesGoInAndComeOut()
        {
            var delta = new DeltaMessage("T");
            delta.PutObject(new List<string> { "x", "y" });

            // AsBytes returns the object as BinaryFormatter wrote it, so deserialising that output
            // rebuilds the list.
            var read = (List<string>)new BinaryFormatter().Deserialize(new MemoryStream(delta.AsBytes()));
            Assert.Equal(new[] { "x", "y" }, read);

            var message = (DataMessageImpl)new MessageToClientParser().Unpack(Frame(DiffusionMessageType.Delta, "T~abc"), new TopicAliasMap());
            // This consumes the first byte, 'a'.
            message.NextByte();
            byte[] rest = null;
            // GetBytes fills the null array with the rest of the body.
            message.GetBytes(ref rest);
            Assert.Equal(Encoding.ASCII.GetBytes("bc"), rest);
        }
    }
}
