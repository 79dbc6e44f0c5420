using System;
using System.IO;

namespace EvteNex.DiffusionCore.Messaging {
  /// <summary>
  /// A Stream where underlying data is obtained from a message.
  /// 
  /// The associated BinaryReader can be accessed via the Stream field.
  /// </summary>
  public class DataMessageInputStream : MemoryStream {
    /// <summary>
    /// MMaps the input stream onto the message.
    /// </summary>
    /// <param name="message">The message to use as the underlying buffer.</param>
    public DataMessageInputStream(IDataMessage message) {
      theMessage = message;
      // The BinaryReader reads through the overrides below. Bytes therefore come from the message,
      // and the MemoryStream's own buffer stays empty.
      Stream = new BinaryReader(this);
    }

    private readonly IDataMessage theMessage;

    /// <summary>
    /// Access the associated BinaryReader
    /// </summary>
    public BinaryReader Stream {
      get;
      private set;
    }


    public override int ReadByte() {
      try {
        if (theMessage.HasRemaining) {
          // The result is 0-255 for a byte and -1 at the end, as Stream.ReadByte requires.
          return theMessage.NextByte() & 0xFF;
        }
        else {
          return -1;
        }
      }
      catch (Exception) {
        throw;
      }
    }

    public override int Read(byte[] buffer, int offset, int count) {
      try {
        if (!theMessage.HasRemaining) {
          // Returning 0 signals end of data. Otherwise up to count bytes are copied, fewer if the
          // message runs out first.
          return 0;
        }
        int n = 0;
        for (; n < count && theMessage.HasRemaining; n++) {
          buffer[offset + n] = theMessage.NextByte();
        }
        return n;
      }
      catch (Exception ex) {
        throw new IOException(ex.Message);
      }
    }

    /// <summary>
    /// Returns 0 both for a zero byte and when nothing remains. Use HasRemaining to tell the two
    /// apart.
    /// </summary>
    public int Read() {
      try {
        if (!theMessage.HasRemaining) {
          return 0;
        }
        return theMessage.NextByte() & 0xFF;
      }
      catch (Exception ex) {
        throw new IOException(ex.Message);
      }
    }
  }
}
