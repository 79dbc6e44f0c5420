using System;
using System.IO;

namespace EvteNex.DiffusionCore.Messaging {
  /// <summary>
  /// A Stream where written data is put into a message.
  /// 
  /// The associated BinaryWriter can be accessed via the Stream field.
  /// </summary>
  public class DataMessageOutputStream : MemoryStream {
    /// <summary>
    /// MMaps the output stream onto the message.
    /// </summary>
    /// <param name="message">The message to use as the underlying buffer.</param>
    public DataMessageOutputStream(IDataMessage message) {
      theMessage = message;
      // The BinaryWriter writes through the overrides below, so every byte lands in the message,
      // not in the MemoryStream's buffer.
      Stream = new BinaryWriter(this);
    }

    private readonly IDataMessage theMessage;

    /// <summary>
    /// Access the associated BinaryWriter
    /// </summary>
    public BinaryWriter Stream {
      get;
      private set;
    }

    public override void WriteByte(byte value) {
      theMessage.Put(value);
    }

    public override void Write(byte[] buffer, int offset, int count) {
      // Bytes are put one at a time. If the span runs past the array, the earlier bytes are
      // already in the message when indexing throws.
      for (int i = offset; i < offset + count; i++) {
        theMessage.Put(buffer[i]);
      }
    }

    public void Write(int b) {
      try {
        // Only the low 8 bits are kept, so 0x1FF is put as 0xFF. Failures surface as IOException.
        theMessage.Put((byte)b);
      }
      catch (Exception ex) {
        throw new IOException(ex.Message);
      }
    }
  }
}
