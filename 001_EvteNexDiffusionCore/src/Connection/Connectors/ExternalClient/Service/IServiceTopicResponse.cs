using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service
{
    /// <summary>
    /// Defines what a service respons should contain.
    /// </summary>
    public interface IServiceTopicResponse
    {
        /// <summary>
        /// Gets the <see cref="IServiceTopicHandler"/> that sent the request resulting in this response.
        /// </summary>
        IServiceTopicHandler Handler
        {
            get;
        }

        /// <summary>
        /// Gets the response type e.g. 'PingResponse'.
        /// </summary>
        string ResponseType
        {
            get;
        }

        /// <summary>
        /// Gets the Request ID of the request that generated this response.
        /// </summary>
        string RequestId
        {
            get;
        }

        /// <summary>
        /// Gets the <see cref="ITopicMessage"/> containing the response data.
        /// </summary>
        ITopicMessage ResponseMessage
        {
            get;
        }

    }
}
