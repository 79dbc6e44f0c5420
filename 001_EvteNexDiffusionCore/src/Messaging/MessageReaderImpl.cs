using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Messaging.Data.metadata;

namespace EvteNex.DiffusionCore.Messaging {
  /// <summary>
  /// Class for reading the contents of a DataMessageImpl
  /// </summary>
  public class MessageReaderImpl : IMessageReader {
    public MessageReaderImpl(DataMessageImpl message) {
      theMessage = message;
      // The buffer is fetched once, and all reads share its position, so every read here advances
      // one cursor.
      theBuffer = theMessage.GetBufferForReading();
    }

    private readonly DataMessageImpl theMessage;
    private readonly ByteBuffer theBuffer;

    /// <summary>
    /// Access the message being traversed
    /// </summary>
    public IDataMessage Message {
      get { return theMessage; }
    }

    /// <summary>
    /// Return next byte from current buffer position
    /// </summary>
    public byte NextByte() {
      return theMessage.NextByte(theBuffer);
    }

    /// <summary>
    /// Read next n bytes from current buffer position
    /// </summary>
    /// <param name="destination">Destination byte array</param>
    public void NextBytes(byte[] destination) {
      theMessage.NextBytes(theBuffer, destination);
    }

    public Record NextRecord() {
      // Same as NextRecord(metadata), but passes no metadata.
      return theMessage.NextRecord(theBuffer, null);
    }

    public Record NextRecord(IMRecord metadata) {
      return theMessage.NextRecord(theBuffer, metadata);
    }

    /// <summary>
    /// Return next field from current buffer position
    /// </summary>
    public string NextField() {
      return theMessage.NextField(theBuffer);
    }

    /// <summary>
    /// Reset the message.
    /// </summary>
    public void Rewind() {
      // Rewinds to the end of the header, not to 0, so header bytes are never read as content.
      theBuffer.Position = theMessage.HeaderLength;
    }

    /// <summary>
    /// Return whether there is remaining bytes
    /// </summary>
    public bool HasRemaining {
      get { return Remaining > 0; }
    }

    /// <summary>
    /// Return number of remaining bytes
    /// </summary>
    public int Remaining {
      // For example, Limit 120 and Position 20 leave 100 bytes.
      get { return theBuffer.Limit - theBuffer.Position; }
    }
  }
}
