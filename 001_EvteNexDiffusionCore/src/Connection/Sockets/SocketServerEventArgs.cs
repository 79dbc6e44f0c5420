using System;
using System.Net.Sockets;

namespace EvteNex.DiffusionCore.Connection.Sockets {
  /// <summary>
  /// Event Arguments for the SocketServer OnClientConnect event
  /// </summary>
  public class SocketServerEventArgs : EventArgs {
    public SocketServerEventArgs(SocketAsyncEventArgs args) {
      SocketArgs = args;
      // AcceptSocket is copied now, so a later change to args is not reflected. A null args throws
      // here.
      ClientSocket = args.AcceptSocket;
    }

    public SocketAsyncEventArgs SocketArgs { get; set; }
    public Socket ClientSocket { get; set; }
  }
}
