namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service
{
    /// <summary>
    /// Handles received Service topic data.
    /// </summary>
    public interface IServiceTopicListener
    {
        /// <summary>
        /// A method invoked when a service 'response' message is received.
        /// </summary>
        /// <param name="responseDetails">The response details.</param>
        void ServiceResponse(IServiceTopicResponse responseDetails);

        /// <summary>
        /// A method invoked when an error response is received.
        /// </summary>
        /// <param name="errorDetails">The <see cref="IServiceTopicError"/> 
        /// that containing the error details.</param>
        void ServiceError(IServiceTopicError errorDetails);

    }
}
