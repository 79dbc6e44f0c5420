using System;
using System.Net;
using System.Net.Sockets;

namespace EvteNex.DiffusionCore.Connection.Sockets.Extensions
{
    static class SocketExtensions
    {
        public static void ConnectWithTimeout(this Socket socket, string host, int port, TimeSpan timeout)
        {
            AsyncConnect(
                socket,
                (s, a, o) => s.BeginConnect(host, port, a, o),
                timeout
            );
        }

        public static void ConnectWithTimeout(this Socket socket, IPAddress[] addresses, int port, TimeSpan timeout)
        {
            AsyncConnect(
                socket,
                (s, a, o) => s.BeginConnect(addresses, port, a, o),
                timeout
            );
        }

        private static void AsyncConnect(Socket socket, Func<Socket, AsyncCallback, object, IAsyncResult> connect, TimeSpan timeout)
        {
            // No callback is passed, so completion is found only by waiting on the handle.
            IAsyncResult ar = connect(socket, null, null);
            bool didConnect = ar.AsyncWaitHandle.WaitOne(timeout);

            if (didConnect)
            {
                socket.EndConnect(ar);
                return;
            }

            // On timeout the socket is closed so the pending connect ends at once, and a timeout
            // error is thrown.
            if (!didConnect)
                try
                {
                    socket.Close();
                    socket.EndConnect(ar);
                    // we are not going to use the socket he timed out
                }
                catch (SocketException)
                {
                    // we are not going to use the socket he timed out
                }
                catch (ObjectDisposedException)
                {
                    // the socket has been disposed when the async operation completed, so it's fine
                }

            throw new SocketException((int)SocketError.TimedOut);
        }

        public static bool IsSocketConnected(this Socket socket)
        {
            try
            {
                // A socket that polls readable but has 0 bytes available means the peer closed; a
                // socket that does not poll readable counts as connected.
                return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

}
