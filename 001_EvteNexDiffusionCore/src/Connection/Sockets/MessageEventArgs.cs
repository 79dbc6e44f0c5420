/*
 * Carries one chunk of received raw bytes to the handlers of a data-received event.
 */
using System;

namespace EvteNex.DiffusionCore.Connection.Sockets
{
    public class MessageEventArgs : EventArgs
    {
        public byte[] MessageData { get; set; }

        public MessageEventArgs(byte[] messageData)
        {
            MessageData = messageData;
        }
    }
}
