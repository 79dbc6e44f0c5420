/*
 * Drives a paged topic from the client side. The handler sends open, page-move and close commands
 * as command messages on the load message's topic. It passes incoming delta notifications to a
 * helper chosen from the load message's command type. The helper parses page status from the
 * headers, wraps the body as string or record lines, and calls the matching listener method.
 * Notifications arrive only after the Client setter has registered the handler as a topic
 * listener; the constructors do not register it.
 */
using System;

using EvteNex.DiffusionCore.Exceptions;

using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging.Data.@record;
using EvteNex.DiffusionCore.Messaging.Data.metadata;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging.Data.Paging
{
	public class PagedTopicHandlerImpl : IPagedTopicHandler, ITopicListener
	{
		private const string OpenCommand = "O";
		private const string CloseCommand = "C";

		public IDiffusionClientConnector Client 
		{ 
			get { return theClient; }
			// Registration happens on the first assignment only. Assigning a different client
			// later changes the one used for sending, but the listener stays registered with the
			// first client.
			set
			{
				theClient = value;
				if (!listenerAdded)
				{
					theClient.TopicListeners.AddTopicListener(this, true, theTopicName);
					listenerAdded = true;
				}
			}
		}

		private readonly PagedTopicHelper theHelper;
		private readonly IPagedTopicListener theListener;
		private readonly String theTopicName;
		private bool listenerAdded;

		private IDiffusionClientConnector theClient;

		public PagedTopicHandlerImpl()
		{ }

		public PagedTopicHandlerImpl(IDiffusionClientConnector client, ITopicMessage loadMessage, IPagedTopicListener listener)
		{ 
			theClient = client;
			theListener = listener;

			if (loadMessage == null)
			{ 
				throw new DiffusionAPIException("Load message must be specified."); 
			}

			if (!loadMessage.IsPagedLoad)
			{ 
				throw new DiffusionAPIException("The supplied message is not a paged load." );  
			}

			if (listener == null)
			{ 
				throw new DiffusionAPIException("Listener not supplied."); 
			}

			theTopicName = loadMessage.TopicName;
			// theHelper is chosen only when the load message is a CommandLoadMessage. Its command
			// type must be the paged string or paged record data type, otherwise construction
			// throws.
			CommandLoadMessage cLoadMessage = loadMessage as CommandLoadMessage;
			if (cLoadMessage != null)
			{
				String commandType = cLoadMessage.CommandType;
				if (TopicDataType.PAGED_STRING.Equals(commandType))
				{
					theHelper = new PagedTopicHelperString(theListener);
				}
				else if (TopicDataType.PAGED_RECORD.Equals(commandType))
				{
					theHelper = new PagedTopicHelperRecord(theListener);
				}
				else
				{
					throw new DiffusionAPIException("Unknown paged topic data type: " + commandType);
				}
			}
		}

		/// <summary>Sends the open command to a paged topic.  The handler must be in the 'unopened' state for
		/// this to succeed.</summary>
		/// <param name="linesPerPage">The number of lines per page. Must be greater that 0.</param>
		/// <param name="openPage">The first page to retrieve when opening the topic.</param>
		public void Open(int linesPerPage, int openPage)
		{
			if (linesPerPage < 1)
			{ 
				throw new DiffusionAPIException("Invalid lines per page value: " + linesPerPage); 
			}
			CommandMessage message = CreateCommandMessage(OpenCommand);
			// For example, Open(10, 1) sends command "O" with headers "10" and "1"; openPage is
			// passed on without a range check.
			message.SetHeaders(Convert.ToString(linesPerPage), Convert.ToString(openPage));
			theClient.Send(message);
		}

		/// <summary>Moves the pager to a specific page.  The handler must be in the 'opened' state for
		/// this to succeed.</summary>
		/// <param name="page">The page option to check.</param>
		public void Page(PageOption page)
		{
			if (page == null)
			{ 
				throw new DiffusionAPIException("Page option not specified."); 
			}

			theClient.Send(CreateCommandMessage(page.Code));
		}

		public void Page(int number)
		{
			// The page number itself is the command text, so Page(3) sends command "3" on the
			// topic.
			theClient.Send(CreateCommandMessage(Convert.ToString(number)));
		}

		public void Close()
		{
			theClient.Send(CreateCommandMessage(CloseCommand));
		}

		public bool HandleTopicMessage(IMessageSource source, ITopicMessage message)
		{
			// Only delta messages reach the helper; other messages are ignored, and true is
			// returned in every case.
			if (message.IsDelta)
			{
				theHelper.Notify(message as CommandNotificationMessage);
			}
			return true;
		}

		private CommandMessage CreateCommandMessage(String command)
		{
			// Every paging command is built the same way: the topic name, the command text, the
			// client's alias map and 20 as the size argument.
			return new CommandMessage(theTopicName, command, theClient.TopicAliasMap, 20);
		}
	}

	internal abstract class PagedTopicHelper
	{
		public IPagedTopicListener Listener { get; set; }

		protected PagedTopicHelper(IPagedTopicListener listener)
		{
			Listener = listener;
		}

		public void Notify(CommandNotificationMessage message)
		{
			String type = message.NotificationType;
			// Status is parsed from headers 0 to 2 before the type is checked, so every
			// notification needs those headers to be integers. Types are matched ignoring case,
			// and a type that matches none of the four is dropped without a listener call.
			PageStatusImpl status = new PageStatusImpl(message);
			if (CommandNotificationMessage.Page.Equals(type, StringComparison.OrdinalIgnoreCase))
			{
				Listener.Page(status, CreateLines(message));
			}
			else if (CommandNotificationMessage.Status.Equals(type, StringComparison.OrdinalIgnoreCase))
			{
				Listener.StatusChanged(status);
			}
			else if (CommandNotificationMessage.Add.Equals(type, StringComparison.OrdinalIgnoreCase))
			{
				Listener.Add(status, CreateLines(message));
			}
			else if (CommandNotificationMessage.Update.Equals(type, StringComparison.OrdinalIgnoreCase))
			{
				// Update also reads header 3 as an integer and passes it to the listener along
				// with the status and lines.
				Listener.Update(status, Convert.ToInt32(message.GetHeader(3)), CreateLines(message));
			}
		}

		/// <summary>
		/// Decides whether the body becomes LinesString or LinesRecord; it is called only for page,
		/// add and update notifications.
		/// </summary>
		protected abstract ILines CreateLines(CommandNotificationMessage message);
	}

	internal class PagedTopicHelperRecord : PagedTopicHelper
	{
		public PagedTopicHelperRecord(IPagedTopicListener listener) : base(listener)
		{
		}

		protected override ILines CreateLines(CommandNotificationMessage message)
		{
			return new LinesRecord(message);
		}
	}

	internal class PagedTopicHelperString : PagedTopicHelper
	{
		public PagedTopicHelperString(IPagedTopicListener listener) : base(listener)
		{
		}

		protected override ILines CreateLines(CommandNotificationMessage message)
		{
			return new LinesString(message);
		}
	}
}
