namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service
{
    /// <summary>
    /// Details of a failed service request. RequestId ties the error back to the Request call that
    /// caused it.
    /// </summary>
    public interface IServiceTopicError
    {
        /// <summary>
        /// Gets or sets the <see cref="IServiceTopicHandler">handler</see> that sent the request resulting in this response.
        /// </summary>
        IServiceTopicHandler Handler
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Request ID of the request that generated this error.
        /// </summary>
        string RequestId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the <see cref="ServiceErrorType">ServiceErrorType</see> 
        /// enumeration evaluation.
        /// </summary>
        ServiceErrorType ErrorType
        {
            get;
            set;
        }

        /// <summary>
        /// Message text supplied with the error, kept apart from any exception text.
        /// </summary>
        string ErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Holds exception text when the error came from an exception. It may be empty otherwise.
        /// </summary>
        string ExceptionMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets any additional details included.
        /// </summary>
        string AdditionalDetails
        {
            get;
            set;
        }

    }
}
