/*
 * Holds the ordered list of candidate hosts and hands out one connector per host in turn. Reset
 * sets ConnectorIndex to -1, and each NextConnector call advances the index before building a
 * connector for that host, so the first call yields host 0. The connector class follows the
 * runtime type of the host's server details, and the connector receives the shared Capabilities
 * plus the host's listeners and topics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Connection.Interfaces;

namespace EvteNex.DiffusionCore.Connection
{
    public class ServerDetailsFactory : List<ServerDetailsHost>
    {
        private IDiffusionClientConnector theCurrentConnector;

        public ConnectionCapabilities Capabilities { get; set; }
        public int ConnectorIndex { get; set; }

        /// <summary>
        /// Null while the index is -1 after Reset, or once it has run past the end of the list.
        /// </summary>
        public ServerDetailsHost ActiveHost
        {
            get
            {
                if (ConnectorIndex >= 0 && ConnectorIndex < Count)
                {
                    return this[ConnectorIndex];
                }

                return null;
            }
        }

        public ServerDetailsImpl ActiveServerDetails
        {
            // Reads through ActiveHost without a null check, so ConnectorIndex must point at a
            // host, as it does after a NextConnector call that returned a connector.
            get { return ActiveHost.ServerDetails; }
        }

        public ServerDetailsFactory()
        {
            Reset();
        }

        public IDiffusionClientConnector NextConnector()
        {
            // With 3 hosts after Reset, successive calls give indices 0, 1, 2 and then 3, where
            // GetConnector returns null; the index keeps growing on later calls.
            theCurrentConnector = GetConnector(ConnectorIndex = ConnectorIndex + 1);
            return theCurrentConnector;
        }

        public bool IsLastConnector()
        {
            // Count == 1 makes a single-host list count as last at any index, including -1 before
            // the first NextConnector.
            return ConnectorIndex == (Count - 1) || Count == 1;
        }

        public void Reset()
        {
            ConnectorIndex = -1;
            theCurrentConnector = null;
        }

        public void ShuffleServerDetails()
        {
            // Sorting by a fresh Guid per host gives a random order; ConnectorIndex is unchanged,
            // so an index already advanced now refers to whichever host lands there.
            List<ServerDetailsHost> list =
                this.OrderBy(c => Guid.NewGuid()).ToList();

            Clear();
            AddRange(list);
        }

        private IDiffusionClientConnector GetConnector(int index)
        {
            IDiffusionClientConnector connector = null;

            if (index >= 0 && index < Count)
            {
                ServerDetailsHost host = this[index];
                ServerDetailsImpl details = host.ServerDetails;

                // Checks run in this order and the first matching type wins; HTTP and WebSocket
                // then choose the SSL variant from IsSecure.
                if (details is TcpSslServerDetailsImpl)
                {
                    connector = new EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.DiffusionExternalClientTcpSslConnector(Capabilities, host.ServerListeners, host.PingListener, details);
                }
                else if (details is TcpServerDetailsImpl)
                {
                    connector = new EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.DiffusionExternalClientTcpConnector(Capabilities, host.ServerListeners, host.PingListener, host.AckListener,  details);
                }
                else if (details is HttpServerDetailsImpl)
                {
                    if (details.IsSecure)
                    {
                        connector = new EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.DiffusionExternalClientHttpSSLDuplexConnector(Capabilities, host.ServerListeners, host.PingListener, host.AckListener, details);
                    }
                    else
                    {
                        connector = new EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.DiffusionExternalClientHttpDuplexConnector(Capabilities, host.ServerListeners, host.PingListener, host.AckListener, details);
                    }
                }
                else if (details is WebSocketServerDetailsImpl)
                {
                    if (details.IsSecure)
                    {
                        connector = new EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.DiffusionExternalClientWebSocketSSLConnector(Capabilities, host.ServerListeners, host.PingListener, host.AckListener, details);
                    }
                    else
                    {
                        connector = new EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.DiffusionExternalClientWebSocketConnector(Capabilities, host.ServerListeners, host.PingListener, host.AckListener, details);
                    }
                }

                PopulateConnector(connector, host);
            }

            return connector;
        }

        private static void PopulateConnector(IDiffusionClientConnector connector, ServerDetailsHost host)
        {
            // A host without topics gets an empty TopicSet, so the connector's Topics is not left
            // null.
            connector.Topics   = host.Topics ?? new TopicSet();
        }
    }
}
