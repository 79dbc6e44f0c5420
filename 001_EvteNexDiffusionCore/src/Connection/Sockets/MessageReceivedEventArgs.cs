using System;
using System.Net.Sockets;
using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Connection.Sockets
{
	/// <summary>
	/// Event signature for a message received event on a 'Socket'.
	/// </summary>
	public class MessageReceivedEventArgs : EventArgs
	{
		private readonly ByteBuffer theBuffer;

		/// <summary>
		/// The byte array received from the network.
		/// </summary>
		public ByteBuffer MessageBuffer
		{
			get { return theBuffer; }
		}

		/// <summary>
		/// The message byte array received from the network, obtained
		/// from the Buffer member.
		/// </summary>
		public byte[] MessageBytes
		{
			get { return theBuffer.Bytes; }
		}

        /// <summary>
        /// The length of the MessageBuffer.
        /// </summary>
        public int Length
        {
            get { return theBuffer.Length; }
        }

	    /// <summary>
		/// The socket which the data has come from.  This may be 
		/// null in cases where the Socket has not been initialised.
		/// </summary>
		public Socket ClientSocket { get; set; }

		/// <summary>
		/// Event signature for a message received event on a 'Socket'.
		/// </summary>
		/// <param name="buffer">The byte array received from the network.</param>
		/// <param name="clientSocket">The socket which the data has come from.</param>
		public MessageReceivedEventArgs(byte[] buffer, Socket clientSocket)
		{
			// The buffer wraps the whole array, so Length always equals buffer.Length; a null
			// buffer throws here.
			theBuffer = new ByteBuffer(buffer, buffer.Length);
			ClientSocket = clientSocket;
		}
	}
}
