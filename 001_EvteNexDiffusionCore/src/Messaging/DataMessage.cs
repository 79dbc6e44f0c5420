/*
 * Declares the abstract contract for messages with a data body. Write methods (Put, PutRecord,
 * PutRecords, PutFields, PutObject) add to the body. Read methods either step through it
 * (NextByte, NextBytes, NextField, NextRecord, GetBytes) or return it whole (AsString, AsBytes,
 * AsFields, AsRecords). Members for encoding, charset, position and length report and control how
 * the bytes are held. Subclasses provide every member.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Messaging.Data.metadata;

namespace EvteNex.DiffusionCore.Messaging
{
    public abstract class DataMessage : MessageBase, IDataMessage
    {
        /// <summary>
        /// Byte codes for the body encoding, valued 0 to 3; they are public static fields that are
        /// not readonly, so they can be reassigned.
        /// </summary>
        public static byte noEncoding = (byte) 0;
        public static byte encryptedEncoding = (byte) 1;
        public static byte compressedEncoding = (byte) 2;
        public static byte base64Encoding = (byte) 3;

        public abstract String Charset { get; set; }

        public abstract Boolean IsEncoded { get; }

        /// <summary>
        /// Remaining and HasRemaining report how much of the body is left to read.
        /// </summary>
        public abstract Boolean HasRemaining { get; }

        public abstract Int32 Remaining { get; }

        public abstract Int32 Length { get; }

        public abstract Int32 MessageLength { get; }

        /// <summary>
        /// TheEncoding returns the encoding byte, which SetEncoding(byte) sets.
        /// </summary>
        public abstract byte TheEncoding { get; }

        public abstract void SetEncoding(byte encoding);

        public abstract void SetEncoding();

        public abstract bool Decode();

        public abstract void Rewind();

        public abstract void Put(ByteBuffer buffer);

        public abstract void Put(byte data);

        public abstract void Put(byte[] data);

        public abstract void Put(params String[] data);

        public abstract void Put(IDataMessage message);

        public abstract void PutRecord(params String[] fields);

        public abstract void PutRecord(params byte[] fields);

        public abstract void PutRecords(params Record[] records);

        public abstract void PutRecords(List<Record> records);

        public abstract void PutRecord(Record record);

        public abstract void PutFields(params String[] fields);

        public abstract void PutFields(params byte[] fields);

        public abstract String AsString();

        public abstract byte[] AsBytes();

        public abstract ByteBuffer AsByteBuffer();

        public abstract List<string> AsFields();

        public abstract List<Record> AsRecords();

        /// <summary>
        /// The overloads that take an IMRecord give metadata for each record, while the plain
        /// overloads return records without it.
        /// </summary>
        public abstract List<Record> AsRecords(IMRecord metadata);

        public abstract byte[] AsBytesWithHeaderInfo();

        public abstract int Available();

        public abstract void GetBytes(byte[] destination);

        public abstract void GetBytes(ref byte[] destination);

        public abstract Record NextRecord();

        public abstract byte NextByte();

        public abstract void NextBytes(byte[] destination);


        public abstract Record NextRecord(IMRecord metadata);

        public abstract string NextField();

        public abstract void PutObject(object obj);


        public abstract IMessageReader Reader { get; }

        /// <summary>
        /// Stream views of the body, one for reading and one for writing.
        /// </summary>
        public abstract DataMessageInputStream InputStream { get; }
        public abstract DataMessageOutputStream OutputStream { get; }

    }
}
