/*
 * Represents the close-request control message, which carries nothing beyond the common message
 * header. It is built with no arguments and identifies itself through its predicates:
 * IsCloseRequest answers true, and every other overridden predicate, including the obsolete
 * IsCancelFragments, answers false.
 */
using System;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging
{
	/// <summary>
	///  CloseRequestMessage
	/// 
	/// +--------------------------+ 28
	/// | Common Message Header    | 13 
	/// +--------------------------+
	///
	///  Control - CloseRequest = 29
	/// </summary>
	public class CloseRequestMessage : ControlMessage
	{
		/// <summary>
		/// Passes DiffusionMessageType.Close to the base constructor and sets no fixed headers.
		/// </summary>
		public CloseRequestMessage()
			: base(DiffusionMessageType.Close) {}

		public override bool IsCloseRequest()
		{
			return true;
		}

		public override bool IsServerPingMessage()
		{
			return false;
		}

		public override bool IsCredentialsRejectedMessage()
		{
			return false;
		}

		public override bool IsCredentialsMessage()
		{
			return false;
		}

		public override bool IsClientTopicMessage()
		{
			return false;
		}

		public override bool IsPingMessage()
		{
			return false;
		}

		public override bool IsAbortNotification()
		{
			return false;
		}

		public override bool IsAckMessage()
		{
			return false;
		}

		public override bool IsFetchRequest()
		{
			return false;
		}

		public override bool IsTopicStatus()
		{
			return false;
		}

		/// <exclude/>
		[Obsolete("This method will be removed in future versions. There is no replacement available.")]
		public override bool IsCancelFragments()
		{
			return false;
		}

		public override int Capacity()
		{
			// Capacity is not available for this message; calling it throws
			// NotImplementedException.
			throw new NotImplementedException();
		}
	}
}
