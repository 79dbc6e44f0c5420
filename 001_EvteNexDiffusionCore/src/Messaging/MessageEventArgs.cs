using System;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Interfaces;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// An EventArgs object that has a MessageBase object as it's event data
    /// </summary>
    /// <typeparam name="T">The message</typeparam>
    public class MessageEventArgs<T> : EventArgs
    {
		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		public virtual T Message { get; set; }

		/// <summary>
		/// Gets or sets the client.
		/// </summary>
		/// <value>The client.</value>
		public object Client { get; set; }

		/// <summary>
		/// Gets or sets the connector.
		/// </summary>
		/// <value>The connector.</value>
		public IDiffusionClientConnector Connector { get; set; }

		/// <summary>
		/// Gets or sets the server details.
		/// </summary>
		/// <value>The server details.</value>
		public IServerDetails ServerDetails { get; set; }
		/// <summary>
        /// Creates a EventArgs derived object with a reference to an IMessageBase object
        /// </summary>
        /// <param name="message">An IMessageBase implementing object</param>
        /// <param name="connector">The connector.</param>
        public MessageEventArgs(T message, IDiffusionClientConnector connector)
        {
            // The connector must be non-null, since its ServerDetails is read at once.
            DoInitialise(message, connector);
        }

		/// <summary>
		/// Does the initialise.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="connector">The connector.</param>
        private void DoInitialise(T message, IDiffusionClientConnector connector)
        {
            Message = message;
            Connector = connector;
            // Server details are copied when the event is built, so they reflect the connector at
            // that moment.
            ServerDetails = connector.ServerDetails;
        }
    }
}
