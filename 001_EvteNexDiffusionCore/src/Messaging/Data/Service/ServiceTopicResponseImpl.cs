/*
 * Holds one non-error reply from a service topic. It keeps the handler, the request id taken from
 * header 0 and the reply's notification type. It also keeps the delta message that
 * ServiceTopicHandlerImpl builds from the remaining headers and the body.
 */
using System;
using System.Text;

namespace EvteNex.DiffusionCore.Messaging.Data.Service
{
	using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service;
	using Topic;

	public class ServiceTopicResponseImpl : IServiceTopicResponse
	{
		public ServiceTopicResponseImpl(IServiceTopicHandler handler, String requestId, String responseType, ITopicMessage responseMessage)
		{
			Handler = handler;
			RequestId = requestId;
			ResponseType = responseType;
			ResponseMessage = responseMessage;
        }

        public IServiceTopicHandler Handler
        {
            get; set;
        }

        public String ResponseType { get; set; }

        public String RequestId { get; set; }

        public ITopicMessage ResponseMessage { get; set; }

        public override String ToString()
		{
			StringBuilder builder = new StringBuilder();
			// Handler must be non-null here; ResponseMessage is appended through its own ToString.
			builder.Append("Response from ").Append(Handler.ServiceType).Append(", Request id: ").Append(RequestId).Append(", Response type: ").Append(ResponseType).Append(", Message: ").Append(ResponseMessage);
			return builder.ToString();
		}
	}
}
