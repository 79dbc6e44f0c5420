using System.Collections.Generic;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Messaging.Data.metadata;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// A message that carries a body of data. It is read through the Next* members and written
    /// through the Put* members, with Rewind returning to the start.
    /// </summary>
    public interface IDataMessage : IMessageBase
    {
        /// <summary>
        /// Name of the character set used to turn string content into bytes.
        /// </summary>
        string Charset { get; set; }

        /// <summary>
        /// Whether an encoding flag is set. SetEncoding() clears it.
        /// </summary>
        bool IsEncoded { get; }

        /// <summary>
        /// Read position state: HasRemaining is true while Remaining is above zero.
        /// </summary>
        bool HasRemaining { get; }

        int Remaining { get; }

        /// <summary>
        /// Length and MessageLength are separate values. The header-inclusive form comes from
        /// AsBytesWithHeaderInfo.
        /// </summary>
        int Length { get; }

        int MessageLength { get; }

        /// <summary>
        /// Encoding byte set by SetEncoding(byte), one of the MessageEncodingType values.
        /// </summary>
        byte TheEncoding { get; }

        /// <summary>
        /// Sets the indicated encoding setting to true.
        /// </summary>
        /// <param name="encoding">The encoding to set.</param>
        void SetEncoding(byte encoding);

        /// <summary>
        /// If the <see cref="IDataMessage.IsEncoded"/> flag is set to true, sets this flag to false. This is was used in 4.2 for the removal of encryption when publishing updates.
        /// </summary>
        void SetEncoding();

        /// <summary>
        /// Rewind this data message, starting back from the first <see cref="Record"/>.
        /// </summary>
        void Rewind();

        /// <summary>
        /// Insert the bytes from the given <see cref="ByteBuffer"/> into this message, placing them after the last <see cref="Record"/> object.
        /// </summary>
        /// <param name="buffer"></param>
        void Put(ByteBuffer buffer);

        /// <summary>
        /// Put a value into this message, placing it after the last <see cref="Record"/> object.
        /// </summary>
        /// <param name="data"></param>
        void Put(byte data);

        /// <summary>
        /// Copy a sequence of values into this message, placing the values after the last record.
        /// </summary>
        /// <param name="data"></param>
        void Put(byte[] data);

        /// <summary>
        /// Put the given strings into this message, placing them after the last record.
        /// </summary>
        /// <param name="data"></param>
        void Put(params string[] data);

        /// <summary>
        /// Put the contents of the given message into this message, placing its contents after the last <see cref="Record"/> in this message.
        /// </summary>
        /// <param name="message"></param>
        void Put(IDataMessage message);

        /// <summary>
        /// Construct a record from the given fields and append it to the end of this message.
        /// </summary>
        /// <param name="fields"></param>
        void PutRecord(params string[] fields);

        /// <summary>
        /// Construct a record from the given fields and append it to the end of this message.
        /// </summary>
        /// <param name="fields"></param>
        void PutRecord(params byte[] fields);

        /// <summary>
        /// Two overloads append several records, one as params and one as a List.
        /// </summary>
        void PutRecords(params Record[] records);

        void PutRecords (List<Record> records);

        // Add the given record to the end of this message.
        void PutRecord(Record record);

        /// <summary>
        /// Appends fields without starting a new record, unlike PutRecord.
        /// </summary>
        void PutFields(params string[] fields);

        void PutFields(params byte[] fields);

        /// <summary>
        /// Views of the whole content. AsRecords with metadata interprets the records against an
        /// IMRecord definition.
        /// </summary>
        string AsString();

        byte[] AsBytes();

        ByteBuffer AsByteBuffer();

        List<string> AsFields();

        List<Record> AsRecords ();

        List<Record> AsRecords (IMRecord metadata);

        /// <summary>
        /// Content bytes including header information, unlike AsBytes.
        /// </summary>
        byte[] AsBytesWithHeaderInfo();

        /// <summary>
        /// Count of bytes still available to read.
        /// </summary>
        int Available();

        void GetBytes (byte[] destination);

        /// <summary>
        /// The ref overload lets the implementation replace the destination array.
        /// </summary>
        void GetBytes (ref byte[] destination);

        /// <summary>
        /// Sequential reads that advance the read position. Rewind resets them.
        /// </summary>
        byte NextByte();

        void NextBytes(byte[] destination);

        Record NextRecord();

        Record NextRecord(IMRecord metadata);

        string NextField();
         

        /// <summary>
        /// Puts an arbitrary object into the message.
        /// </summary>
        void PutObject(object obj);


        /// <summary>
        /// Reader, InputStream and OutputStream are alternative views for reading and writing the
        /// same message.
        /// </summary>
        IMessageReader Reader { get; }

        DataMessageInputStream InputStream { get; }

        DataMessageOutputStream OutputStream { get; }


    }
}
