using System.Collections.Generic;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;


namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    ///Holds values for connection details to be set externally to the actual connection.
    /// </summary>
    public class ConnectionDetailsImpl : IConnectionDetails
    {
        /// <summary>
        /// The default timeout is 2000, and the server list starts empty rather than null.
        /// </summary>
        public ConnectionDetailsImpl()
        {
            ConnectionTimeout = 2000;
            ServerDetails = new List<IServerDetails>();
        }

        /// <summary>
        /// Stores the caller's list itself, and leaves ConnectionTimeout at 0 rather than 2000.
        /// </summary>
        public ConnectionDetailsImpl(List<IServerDetails> servers )
        {
            ServerDetails = servers;
        }

        /// <summary>
        /// Connection timeout
        /// </summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>
        /// Clients credentials
        /// </summary>
        public Credentials Credentials { get; set; }

        /// <summary>
        /// Topics that this client is making available
        /// </summary>
        public TopicSet Topics { get; set; }

        /// <summary>
        /// Auto-acknowledgement flag (that must be switched on to support failover)
        /// </summary>
        public bool AutoAcknowledging { get; set; }

        /// <summary>
        /// Cascading servers file flag (equivalent of Java OTFCascDists)
        /// </summary>
        public bool Cascading { get; set; }

        /// <summary>
        /// Failover enabled flag (AutoAcknowledging must be switched on)
        /// </summary>
        public bool AutoFailover { get; set; }

        /// <summary>
        /// Is Load balancing enabled ( Assigns servers alternately from a list of servers). Cannot be used with AutoFailover
        /// </summary>
        public bool LoadBalancing { get; set; }

        public List<IServerDetails> ServerDetails { get; set;  }
    }
}
