/*
 * Wraps the records taken once from a command notification message as the record form of a page's
 * lines. IsRecord is true and Lines is null, so readers check the flag before reading Records.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;

namespace EvteNex.DiffusionCore.Messaging.Data.Paging
{
	public class LinesRecord : ILines
	{
		private readonly List<Record> theLines;

		public LinesRecord(CommandNotificationMessage message)
		{
			theLines = message.AsRecords();
		}

		public bool IsString
		{
			get
			{
				return false;
			}
		}

		public bool IsRecord
		{
			get
			{
				return true;
			}
		}

		public List<String> Lines
		{
			get
			{
				return null;
			}
		}

		public List<Record> Records
		{
			get
			{
				return theLines;
			}
		}

		public override string ToString()
		{ 
			return theLines.ToString();
		}
	}
}
