/*
 * Carries one error reply from a service topic: the handler it came from, the request id, a parsed
 * error type and the error message. Exception text and details are optional and are filled in
 * after construction.
 */
using System;
using System.Text;

using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service;

namespace EvteNex.DiffusionCore.Messaging.Data.Service
{
	public class ServiceTopicErrorImpl : EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service.IServiceTopicError
    {
        /// <summary>
        /// Notification type that ServiceTopicHandlerImpl compares against, with case counting, to
        /// send a reply down its error path.
        /// </summary>
        public static String errorResponseType = "!ERR";

		public ServiceTopicErrorImpl(IServiceTopicHandler handler, String requestId, ServiceErrorType errorType, String errorMessage)
		{
			Handler = handler;
			RequestId = requestId;
			ErrorType = errorType;
			ErrorMessage = errorMessage;
		}

		public IServiceTopicHandler Handler { get; set; }

		public String RequestId { get; set; }

		public ServiceErrorType ErrorType { get; set; }

		public String ErrorMessage { get; set; }

		public String ExceptionMessage { get; set; }

		public String AdditionalDetails { get; set; }

		public override String ToString()
		{
			StringBuilder builder = new StringBuilder();
			// Handler must be non-null here, since its ServiceType starts the text; exception text
			// and details are added only when they are set.
			builder.Append("Error from ").Append(Handler.ServiceType).Append(", Request id: ").Append(RequestId).Append(", Error type: ").Append(ErrorType).Append(", Error: ").Append(ErrorMessage);
			if (ExceptionMessage != null)
			{
				builder.Append(", Exception: ").Append(ExceptionMessage);
			}
			if (AdditionalDetails != null)
			{
				builder.Append(", Additional details: ").Append(AdditionalDetails);
			}
			return builder.ToString();
		}
	}
}
