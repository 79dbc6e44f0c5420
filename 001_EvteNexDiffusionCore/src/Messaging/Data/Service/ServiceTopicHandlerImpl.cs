/*
 * Client side of a service topic. Requests go out as command messages on the load message's topic
 * with a request id in header 0. Delta replies coming back carry that id and are turned into
 * response or error objects for the listener. The constructor places the load message's headers
 * and body into ServiceData and registers the handler as a priority topic listener. Request ids
 * come from a synchronized counter, and listener exceptions are logged instead of being passed
 * back.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging.Data.metadata;
using EvteNex.DiffusionCore.Messaging.Data.@record;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging.Data.Service
{
	public class ServiceTopicHandlerImpl : IServiceTopicHandler, ITopicListener
	{
		public IDiffusionClientConnector Client
		{
			get { return theClient; }
			set
			{
				// The constructor has already set listenerAdded, so this setter only replaces the
				// client and never adds a second registration.
				theClient = value;
				if (!listenerAdded)
				{
					theClient.TopicListeners.AddTopicListener(this, true, theTopicName);
					listenerAdded = true;
				}
			}
		}

		private IDiffusionClientConnector theClient;
		private readonly IServiceTopicListener theListener;
		private readonly String theTopicName;
		private readonly String theServiceType;
		private readonly ITopicMessage theServiceData;
		private int theLastRequestNumber;
		private bool listenerAdded;

		public ServiceTopicHandlerImpl(IDiffusionClientConnector client, ITopicMessage loadMessage, IServiceTopicListener listener)
		{ 
			theClient = client;
			theListener = listener;

			if (loadMessage == null)
			{ 
				throw new DiffusionAPIException("Load message must be specified."); 
			}

			if (!loadMessage.IsServiceLoad)
			{ 
				throw new DiffusionAPIException("The supplied message is not of 'service load' type." );  
			}

			if (listener == null)
			{ 
				throw new DiffusionAPIException("Listener not supplied."); 
			}

			theTopicName = loadMessage.TopicName;
			// Service type and ServiceData are set only for a CommandLoadMessage; for any other
			// load message both stay null.
			CommandLoadMessage cLoadMessage = loadMessage as CommandLoadMessage;
			if (cLoadMessage != null)
			{
				theServiceType = cLoadMessage.CommandType;
				// A new delta message sized by the load message's capacity receives its headers
				// through SetHeaders and its content through Put.
				theServiceData = theClient.CreateDeltaMessage(theTopicName, cLoadMessage.Capacity());
				theServiceData.SetHeaders(cLoadMessage.GetHeaders());
				theServiceData.Put(cLoadMessage);
			}
			if (!listenerAdded)
			{
				theClient.TopicListeners.AddPriorityTopicListener(theTopicName, this);
				listenerAdded = true;
			}
		}

		public IDiffusionClientConnector Connection
		{
			get
			{
				return theClient;
			}
		}

		public String ServiceType
		{
			get
			{
				return theServiceType;
			}
		}

		public ITopicMessage ServiceData
		{
			get
			{
				return theServiceData;
			}
		}

		public String Request(String requestType, ITopicMessage data)
		{
			String reqId = GetNextRequestId();
			Request(requestType, reqId, data);
			return reqId;
		}

		public String Request(String requestType, String requestId, ITopicMessage data)
		{
			if (String.IsNullOrEmpty(requestId))
			{
				throw new DiffusionAPIException("Null or empty request identifer.");
			}

			int size = 0;

			if (data != null)
			{
				// The message's size argument is the data size plus 50, or just 50 when data is
				// null.
				size = data.Size();
			}

			CommandMessage message = new CommandMessage(theTopicName, requestType, theClient.TopicAliasMap, size + 50);

			List<String> headers = new List<String>();
			// The request id is always header 0, ahead of the data's own headers. For data headers
			// "a" and "b" the message carries requestId, "a", "b".
			headers.Add(requestId);
			if (data != null)
			{
				headers.AddRange(data.GetHeaders());
			}
			message.SetHeaders(headers);

			if (data != null)
			{
				message.Put(data.AsString());
			}

			theClient.Send(message);

			return requestId;
		}

		public bool HandleTopicMessage(IMessageSource source, ITopicMessage message)
		{
			if (message.IsDelta)
			{
				CommandNotificationMessage cmdResponse = message as CommandNotificationMessage;
				if (cmdResponse != null)
				{
					String type = cmdResponse.NotificationType;
					// Replies carry the request id in header 0, the same position Request uses.
					// The type is compared to "!ERR" exactly, with case counting.
					String requestId = cmdResponse.Headers[0];
					if (requestId == null)
					{
						throw new DiffusionAPIException("Reply has no request identifier.");
					}
					if (ServiceTopicErrorImpl.errorResponseType.Equals(type))
					{
						HandleErrorResponse(cmdResponse, requestId);
					}
					else
					{
						HandleResponse(type, requestId, cmdResponse);
					}
				}
			}
			return true;
		}

		private void HandleErrorResponse(CommandNotificationMessage message, String requestId)
		{
			String errType = message.Headers[1];
			if (errType == null)
			{
				throw new DiffusionAPIException("Error reply has no error type: " + message);
			}
			ServiceErrorType errorType = ServiceErrorType.Parse(errType);
			// Body fields are read in order: the error message is required, the exception message
			// is optional, and details are read only when an exception message was present.
			String errMessage = message.NextField();
			if (errMessage == null)
			{
				throw new DiffusionAPIException("Error reply has no error message: " + message);
			}
			ServiceTopicErrorImpl err = new ServiceTopicErrorImpl(this, requestId, errorType, errMessage);
			String exMessage = message.NextField();
			if (exMessage != null)
			{
				err.ExceptionMessage = exMessage;
				String exDetails = message.NextField();
				if (exDetails != null)
				{
					err.AdditionalDetails = exDetails;
				}
			}
			try
			{
				theListener.ServiceError(err);
			}
			catch (Exception ex)
			{
				// A listener exception is logged and not rethrown, so HandleTopicMessage still
				// returns true.
				LogService.Critical("Exception notifying service error to " + theListener + ": " + ex);
			}
		}

		private void HandleResponse(String type, String requestId, CommandNotificationMessage message)
		{
			List<String> headers = message.GetHeaders();
			// Removes the request id, so the response message holds only the headers that followed
			// it, which is where Request put the data's own headers.
			headers.RemoveAt(0);
			ITopicMessage messageContent = theClient.CreateDeltaMessage(theTopicName, message.Capacity());
			messageContent.SetHeaders(headers);
			messageContent.Put(message.AsString());

			try
			{
				theListener.ServiceResponse(new ServiceTopicResponseImpl(this, requestId, type, messageContent));
			}
			catch (Exception ex)
			{
				LogService.Fatal("Exception notifying service response to " + theListener + ": " + ex);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public String GetNextRequestId()
		{
			// Synchronized on the instance, so concurrent callers get distinct ids; the first id
			// is "1", then "2" and so on.
			theLastRequestNumber++;
			return Convert.ToString(theLastRequestNumber);
		}
	}
}
