/*
 * Matches Socket async methods like ConnectAsync, where true means completion arrives later
 * through Completed.
 */
using System.Net.Sockets;

namespace EvteNex.DiffusionCore.Connection.Sockets
{
    internal delegate bool SocketAsyncMethod(SocketAsyncEventArgs args);
}
