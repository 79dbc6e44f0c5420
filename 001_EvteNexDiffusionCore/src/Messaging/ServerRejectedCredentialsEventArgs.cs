using System;
using EvteNex.DiffusionCore.Connection.Interfaces;

namespace EvteNex.DiffusionCore.Messaging {
  /// <summary>
  /// The Arguments for ServerRejectedCredentials event
  /// </summary>
  public class ServerRejectedCredentialsEventArgs : EventArgs {
    /// <summary>
    /// Constructor for ServerRejectedCredentialsEventArgs class.
    /// </summary>
    /// <param name="connection">The connection whose credentials were rejected by the server</param>
    /// <param name="credentials">The credentials that were rejected by the server</param>
    public ServerRejectedCredentialsEventArgs(IDiffusionClientConnector connection, Credentials credentials) {
      // Client is not set here and stays null until a handler assigns it.
      Connector = connection;
      Credentials = credentials;
    }

    /// <summary>
    /// The client with a connection that had their credentials rejected by the server
    /// </summary>
    public object Client { get; set; }

    /// <summary>
    /// The connection whose credentials were rejected by the server
    /// </summary>
    public IDiffusionClientConnector Connector { get; set; }

    /// <summary>
    /// The credentials that were rejected by the server
    /// </summary>
    public Credentials Credentials { get; set; }
  }
}
