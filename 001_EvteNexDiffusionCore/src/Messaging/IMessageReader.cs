/*
 * Sequential reader over an IDataMessage. The Next methods read bytes, records or fields in turn,
 * HasRemaining and Remaining report what is left, and Rewind starts reading again.
 */
using EvteNex.DiffusionCore.Messaging.Data.metadata;

namespace EvteNex.DiffusionCore.Messaging
{
    public interface IMessageReader
    {

        IDataMessage Message { get; }

        byte NextByte();

        void NextBytes(byte[] destination);

        Record NextRecord();

        Record NextRecord(IMRecord metadata);

        string NextField();

        void Rewind();

        bool HasRemaining { get; }

        int Remaining { get; }
    }
}
