/*
 * Holds a page status parsed once from a command notification message's headers; only IsDirty can
 * change after construction.
 */
using System;

using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;

namespace EvteNex.DiffusionCore.Messaging.Data.Paging
{
	public class PageStatusImpl : IPageStatus
	{
		private readonly int theCurrentPage;
		private readonly int theLastPage;
		private readonly int theTotalNumberOfLines;

		/// <summary>
		/// Header 0 is the current page, header 1 the last page and header 2 the total line count;
		/// a header that is not an integer string makes Convert.ToInt32 throw here.
		/// </summary>
		public PageStatusImpl(CommandNotificationMessage message)
		{
			theCurrentPage = Convert.ToInt32(message.GetHeader(0));
			theLastPage = Convert.ToInt32(message.GetHeader(1));
			theTotalNumberOfLines = Convert.ToInt32(message.GetHeader(2));
		}

		public int GetCurrentPage()
		{
			return theCurrentPage;
		}

		public int GetLastPage()
		{
			return theLastPage;
		}

		public int GetTotalNumberOfLines()
		{
			return theTotalNumberOfLines;
		}

		public bool IsDirty { get; set; }
	}
}
