/*
 * Holds the fields taken once from a command notification message as the string form of a page's
 * lines. IsString is true and Records is null, so readers check the flag before reading Lines.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;

namespace EvteNex.DiffusionCore.Messaging.Data.Paging
{
	public class LinesString : ILines
	{
		private List<String> theLines;

		public LinesString(CommandNotificationMessage message)
		{
			theLines = message.AsFields();
		}

		public bool IsString
		{
			get
			{
				return true;
			}
		}

		public bool IsRecord
		{
			get
			{
				return false;
			}
		}

		public List<String> Lines
		{
			get
			{
				return theLines;
			}
		}

		public List<Record> Records
		{
			get
			{
				return null;
			}
		}

		public override string ToString()
		{
			return theLines.ToString();
		}
	}
}
