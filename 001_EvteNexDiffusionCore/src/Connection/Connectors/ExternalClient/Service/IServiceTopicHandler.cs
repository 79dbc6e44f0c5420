using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Connection.Interfaces;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service
{
    /// <summary>
    /// Defines the methods for handling Service topics, i.e. topics that are characterized by
    /// having 'Request' and 'Response' messages under it.
    /// </summary>
    public interface IServiceTopicHandler
    {
        /// <summary>
        /// Gets the <see cref="Interfaces.IDiffusionClientConnector"/> to the remote server.
        /// </summary>
        IDiffusionClientConnector Connection
        {
            get;
        }

        /// <summary>
        /// Gets the type of the service e.g. 'Ping' etc
        /// </summary>
        string ServiceType
        {
            get;
        }

        /// <summary>
        /// Gets the <see cref="ITopicMessage"/> sent when the handler was initialized,
        /// which initated the service.
        /// </summary>
        ITopicMessage ServiceData
        {
            get;
        }

        /// <summary>
        /// Send a request.
        /// </summary>
        /// <param name="requestType">The type of the request.</param>
        /// <param name="data">The request data as <see cref="ITopicMessage"/>.</param>
        /// <returns>The Request ID of the <see cref="ITopicMessage"/> that is sent.</returns>
        string Request(string requestType, ITopicMessage data);

        /// <summary>
        /// Send a request.
        /// </summary>
        /// <param name="requestType">The type of the request.</param>
        /// <param name="requestId">The Request ID of hte request.</param>
        /// <param name="data">The request data as <see cref="ITopicMessage"/>.</param>
        /// <returns>The Request ID of the <see cref="ITopicMessage"/> that is sent.</returns>
        string Request(string requestType, string requestId, ITopicMessage data);

        /// <summary>
        /// Generates a random UUID that can be used as the Request ID.
        /// </summary>
        /// <returns>A new Request ID.</returns>
        string GetNextRequestId();

    }
}
