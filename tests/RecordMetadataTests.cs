/*
 * Tests for record metadata built through MetadataFactory. The shared "Quote" layout has a plain
 * field, an integer string field and a "tags" field with multiplicity (0, -1), which takes every
 * value left in the record. The tests read message records through the metadata, build records
 * from defaults and from a custom handler's default, enforce layout rules, and parse field values
 * by type.
 */
using System.Runtime.Serialization;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Data;
using EvteNex.DiffusionCore.Messaging.Data.metadata;
using EvteNex.DiffusionCore.Messaging.Data.metadata.record;
using Xunit;
using Record = EvteNex.DiffusionCore.Messaging.Record;

namespace EvteNex.DiffusionCore.Tests
{
    public class RecordMetadataTests
    {
        /// <summary>
        /// A custom field handler whose InitialDefaultValue supplies the value of a record built
        /// without values.
        /// </summary>
        private class UpperHandler : ICustomFieldHandler
        {
            public object InitialDefaultValue { get; set; }
            public object Parse(object obj) { return obj.ToString().ToUpper(); }
            public bool AreEqual(object source, object target) { return Equals(source, target); }
            public void GetObjectData(SerializationInfo info, StreamingContext context) {}
        }

        /// <summary>
        /// Fresh metadata is built on each call, so a test that adds to it cannot affect another.
        /// </summary>
        private static IMRecord Quote()
        {
            var quote = MetadataFactory.NewRecordMetadata("Quote");
            quote.AddField("name");
            quote.AddField("qty", MDataType.IntegerString);
            quote.AddField("tags", new Multiplicity(0, -1));
            return quote;
        }

        [Fact]
        public void MetadataFromTheFactoryReadsTheRecordsOfAMessage()
        {
            var quote = Quote();
            var delta = new DeltaMessage("T");
            delta.PutRecord("ACME", "3", "a", "b");
            // Rewind makes NextRecord read from the start of the body just written.
            delta.Rewind();

            // The four values map to name, qty and then both remaining values into tags.
            var record = delta.NextRecord(quote);

            // Record metadata from the factory sits inside message metadata of the Record topic
            // type.
            Assert.Same(TopicDataType.Record, quote.Message.TopicDataType);
            Assert.Equal("ACME", record.GetField("name"));
            Assert.Equal("3", record.GetField("qty"));
            Assert.Equal(new[] { "a", "b" }, record.GetFieldValues("tags"));
            Assert.Equal("ACME", delta.AsRecords(quote)[0].GetField("name"));
            // A record whose qty position holds "x" is refused.
            Assert.Throws<DiffusionMessageException>(() => new Record(quote, "ACME", "x"));
            record.SetFieldValues("tags", new[] { "c", "d" });
            Assert.Equal(new[] { "c", "d" }, record.GetFieldValues("tags"));

            var optional = MetadataFactory.NewRecordMetadata("Optional");
            optional.AddField("name");
            optional.AddField("note", new Multiplicity(0, 1));
            // An absent optional field reads as an empty string.
            Assert.Equal("", new Record(optional, "ACME").GetField("note"));
        }

        [Fact]
        public void RecordWithoutValuesHoldsTheDefaults()
        {
            var record = new Record(Quote());

            // Only two values appear: name defaults to "" and qty to "0", while tags adds nothing.
            Assert.Equal(new[] { "", "0" }, record.GetFields());
            var custom = MetadataFactory.NewRecordMetadata("Custom");
            custom.AddCustomField("c", null, new UpperHandler { InitialDefaultValue = "NONE" });
            Assert.Equal(new[] { "NONE" }, new Record(custom).GetFields());
        }

        [Fact]
        public void OnlyRecordTopicTypesCanBeModelled()
        {
            // A PagedRecord topic type is modelled as MRecordMessage, while a SingleValue type is
            // refused.
            Assert.IsType<MRecordMessage>(MetadataFactory.NewMetadata("M", TopicDataType.PagedRecord));
            Assert.Throws<DiffusionAPIException>(() => MetadataFactory.NewMetadata("M", TopicDataType.SingleValue));
        }

        [Fact]
        public void LayoutRulesAreEnforced()
        {
            var message = MetadataFactory.NewMetadata("M", TopicDataType.Record);
            // R1 repeats, with multiplicity (0, -1).
            var first = message.AddRecord("R1", new Multiplicity(0, -1));
            first.AddField("f");

            // No record may follow a repeating one.
            Assert.Throws<DiffusionAPIException>(() => message.AddRecord("R2"));
            // A message that already holds records takes no field of its own.
            Assert.Throws<DiffusionAPIException>(() => message.AddField("top"));
            Assert.Throws<DiffusionAPIException>(() => first.AddRecord("nested"));
            // A field name may not be repeated within a record.
            Assert.Throws<DiffusionAPIException>(() => first.AddField("f"));

            var quote = Quote();
            // Quote ends with the repeating tags field, so nothing can be added after it.
            Assert.Throws<DiffusionAPIException>(() => quote.AddField("after"));
        }

        [Fact]
        public void FieldsFromTheFactoryParseTheirType()
        {
            var integer = (MFieldImpl)MetadataFactory.NewFieldMetadata(MDataType.IntegerString);
            var decimalField = (MFieldImpl)MetadataFactory.NewFieldMetadata(MDataType.DecimalString);

            // Parse returns decimals.
            Assert.Equal(7m, integer.Parse("7"));
            // 2.5 comes back as 3m, so the default decimal field keeps no decimal places and
            // rounds the half away from zero rather than to even.
            Assert.Equal(3m, decimalField.Parse("2.5"));
            Assert.Throws<DiffusionAPIException>(() => integer.Parse("x"));
            // A custom string field cannot come from the factory, since it needs the handler that
            // AddCustomField takes.
            Assert.Throws<DiffusionAPIException>(() => MetadataFactory.NewFieldMetadata(MDataType.CustomString));
        }
    }
}
