using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    public class MessageTests
    {
        [Fact]
        public void DeltaWithHeadersFieldsAndRecordsIsReadBackByTheClientParser()
        {
            var delta = new DeltaMessage("A/B", 100, (TopicAliasMap)null, true);
            delta.SetHeaders("h1");
            delta.PutFields(new[] { "f1", "f2" });
            delta.PutRecord("r1", "r2");

            var bytes = delta.GetBufferForWriting(null).Bytes;
            var parsed = (TopicMessageImpl)new MessageToClientParser().Unpack(new ByteBuffer(bytes), new TopicAliasMap());

            Assert.IsType<DeltaMessage>(parsed);
            Assert.Equal("A/B", parsed.TopicName);
            Assert.Equal(new[] { "h1" }, parsed.GetHeaders());
            Assert.Equal(new[] { "f1", "f2" }, parsed.NextRecord().GetFields());
        }
    }
}
