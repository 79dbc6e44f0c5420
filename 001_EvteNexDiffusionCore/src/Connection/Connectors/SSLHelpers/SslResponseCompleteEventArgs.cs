namespace EvteNex.DiffusionCore.Connection.Connectors.SSLHelpers
{
  #region

  using System;
  using Buffering;

  #endregion

  /// <summary>
  /// EventArgs for <see cref="SSLConnectionHandler.DataReceived"/>.
  /// </summary>
  internal class SslResponseCompleteEventArgs : EventArgs
  {
    #region Properties

    ///<summary>
    /// Get the buffer that was read from the source.
    ///</summary>
    public ByteBuffer Buffer { get; private set; }

    #endregion

    /// <summary>
    /// Creates a new instance of <see cref="SslResponseCompleteEventArgs"/>
    /// </summary>
    /// <param name="buffer"></param>
    public SslResponseCompleteEventArgs( ByteBuffer buffer )
    {
      // The buffer holds exactly the bytes from one read, which may be part of a message or more
      // than one.
      Buffer = buffer;
    }
  }
}
