/*
 * Holds the settings for one logical connection: timeout, credentials, topics to subscribe to, and
 * flags for acknowledging, cascading, failover and load balancing across the ServerDetails list.
 */
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Connection.Interfaces
{
    /// <summary>
    /// A property set representing connection details.
    /// </summary>
    public interface IConnectionDetails
    {
        int ConnectionTimeout { get; set; }
        Credentials Credentials { get; set; }
        Messaging.Topic.TopicSet Topics { get; set; }
        bool AutoAcknowledging { get; set; }
        bool Cascading { get; set; }
        bool AutoFailover { get; set; }
        bool LoadBalancing { get; set; }
        List<IServerDetails> ServerDetails { get; set; }
    }
}
