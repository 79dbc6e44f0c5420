/*
 * Gathers the fragments of split topic messages and rebuilds the whole message once every part has
 * arrived. Fragments are grouped under a key formed from an optional prefix and the fragment's
 * correlation id. A fragment whose total part count is not -1 records that count. When the stored
 * number of parts reaches it, parts 1 to n are written in order into one byte stream. The first
 * part supplies the headers, the size and the message type of the rebuilt message. Each completed
 * group is dropped from both maps, and null is returned until a rebuild succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Messaging.Fragmentation
{
	[Obsolete("This type will be removed in future versions. There is no replacement available.", false)]
	public class ClientFragmentedMessageHelper
	{
		/// <summary>
		/// Parts keyed by correlation key, then by part number, starting at 1.
		/// </summary>
		private readonly GenericOrderedDictionary<string, Dictionary<int, ITopicMessage>> theFragmentedMessageMap;
		/// <summary>
		/// Total part count per key. An entry exists only once some fragment has reported a count.
		/// </summary>
		private readonly GenericOrderedDictionary<string, int> theExpectedSizeMap;

		/// <summary>
		/// Bytes held back from the maximum message size when sizing the rebuilt message.
		/// </summary>
		private const int MessagePadding = 50;

		public ClientFragmentedMessageHelper()
		{
			theFragmentedMessageMap = new GenericOrderedDictionary<string, Dictionary<int, ITopicMessage>>();
			theExpectedSizeMap = new GenericOrderedDictionary<string, int>();
		}

		public ITopicMessage AddFragment(ITopicMessage message)
		{
			return AddFragment(message, "");
		}

		public ITopicMessage AddFragment(ITopicMessage fragment, string correlationPrefix)
		{
			TopicMessageImpl theRealMessage = null;

			FragmentedMessageHelper helper = new FragmentedMessageHelper(fragment);

			// Combine the correlation ID and the correlation prefix.
			string correlationKey = correlationPrefix + helper.CorrelationId;
			LogService.Info("Correlation key: " + correlationKey);
			if (!theFragmentedMessageMap.ContainsKey(correlationKey))
			{
				theFragmentedMessageMap.Add(correlationKey, new Dictionary<int, ITopicMessage>());
			}
			// Dictionary.Add throws ArgumentException if the same part number arrives twice under
			// one key.
			theFragmentedMessageMap[correlationKey].Add(helper.PartNumber, fragment);

			if (helper.TotalParts != -1)
			{
				theExpectedSizeMap.Add(correlationKey, helper.TotalParts);
			}
			int expectedSize = -1;
			if (theExpectedSizeMap.ContainsKey(correlationKey))
			{
				expectedSize = theExpectedSizeMap[correlationKey];
			}
			LogService.Info("Expected size: " + expectedSize);
			LogService.Info("Count: " + theFragmentedMessageMap[correlationKey].Count);

			// Completion is judged only by the number of parts stored. If a part number in 1..n is
			// absent, theParts[i + 1] throws KeyNotFoundException, and the catch below logs it.
			if (expectedSize != -1 && theFragmentedMessageMap[correlationKey].Count == expectedSize)
			{
				int fragmentSize = -1;
				Dictionary<int, ITopicMessage> theParts = theFragmentedMessageMap[correlationKey];
				try
				{
					List<string> headers = new List<string>();
					using (MemoryStream theAssemblyStream = new MemoryStream())
					{
						using (BinaryWriter theAssemblyStreamWriter = new BinaryWriter(theAssemblyStream))
						{

							for (int i = 0; i < expectedSize; i++)
							{
								ITopicMessage part = theParts[i + 1];
								if (i == 0)
								{
									List<string> partHeaders = part.Headers;
									int offset = 0;
									// Headers before index 3 are skipped. offset counts each kept
									// header plus one separator byte, so headers "ab" and "cde"
									// give 3 + 4 = 7.
									for (int j = 3; j < partHeaders.Count; j++)
									{
										offset += partHeaders[j].Length + 1;
										headers.Add(partHeaders[j]);
									}
									fragmentSize = part.Length;
									// The capacity is the first part's body plus its headers,
									// capped at the maximum size less offset and padding. For
									// example, with a maximum of 1000, an offset of 7 and a
									// 2000-byte body, min(2007, 1000 - 7 - 50) gives 943.
									int thePartMessageSize = new FragmentedMessageHelper(part).BodySize + offset;

									string myTopicName = fragment.TopicName;
									int maxSize = APIProperties.GetMaximumMessageSize();

									switch (helper.StandardMessageType)
									{
										case DiffusionMessageType.Load:
											theRealMessage = new TopicLoadMessage(myTopicName, Math.Min(thePartMessageSize, maxSize - offset - MessagePadding)); break;

										case DiffusionMessageType.Delta:
											theRealMessage = new DeltaMessage(myTopicName, Math.Min(thePartMessageSize, maxSize - offset - MessagePadding)); break;

										case DiffusionMessageType.FetchReply:
											theRealMessage = new FetchReplyMessage(myTopicName, Math.Min(thePartMessageSize, maxSize - offset - MessagePadding)); break;

										case DiffusionMessageType.Command:
											// Command and notification types take their command or
											// notification type from the fragment just added, cast
											// to its concrete class.
											theRealMessage = new CommandMessage(myTopicName, ((CommandMessage)fragment).Command, null, Math.Min(thePartMessageSize, maxSize - offset - MessagePadding)); break;

										case DiffusionMessageType.CommandNotification:
											theRealMessage = new CommandNotificationMessage(myTopicName, ((CommandNotificationMessage)fragment).NotificationType, null, Math.Min(thePartMessageSize, maxSize - offset - MessagePadding)); break;

										case DiffusionMessageType.TopicStatus:
										// TopicStatus and unlisted types leave theRealMessage
										// null. The parts are still written, but nothing is
										// returned.
										default:
											LogService.Warning("Received fragment with unknown message type: " + helper.StandardMessageType); break;
									}
								}

								// Every part, including the first, is appended in part-number
								// order.
								theAssemblyStreamWriter.Write(part.AsBytes());
							}

							if (theRealMessage != null)
							{
								theRealMessage.FragmentSize = fragmentSize;
								// The type is set to its fragmented form here and switched back to
								// the standard type before returning.
								theRealMessage.MessageType = FragmentedMessageHelper.GetFragmentedMessageType(theRealMessage.MessageType);
								theRealMessage.SetHeaders(headers.ToArray());
								theRealMessage.Put(theAssemblyStream.ToArray());
							}
						}
					}
				}
				catch (Exception e)
				{
					LogService.Warning("Unable to rebuild fragmented message: " + e);
				}

				// Runs after both success and a caught failure, so a completed group doesn't stay
				// in the maps.
				Cancel(correlationKey);
			}

			if (theRealMessage != null)
			{
				// Only a rebuilt message reaches this point with a non-null value.
				theRealMessage.MessageType = FragmentedMessageHelper.GetStandardMessageType(theRealMessage.MessageType);
			}
			return theRealMessage;
		}

		/// <summary>
		/// Drops the group named by the cancel message's correlation id. No prefix is added, so
		/// this matches only groups added with an empty prefix.
		/// </summary>
		public void Cancel(CancelFragmentedMessage message)
		{
			Cancel(message.CorrelationId);
		}

		public void Clear()
		{
			// Discards all pending groups together with their expected counts.
			theFragmentedMessageMap.Clear();
			theExpectedSizeMap.Clear();
		}

		private void Cancel(string key)
		{
			LogService.Info(string.Format("Clearing part map for fragment '{0}'.", key));
			// Removes the key from both maps. Any exception is logged rather than thrown.
			try
			{
				Dictionary<int, ITopicMessage> thePartMap = theFragmentedMessageMap[key];
				if (thePartMap != null)
				{
					thePartMap.Clear();
					thePartMap = null;
				}
				theFragmentedMessageMap.Remove(key);
				theExpectedSizeMap.Remove(key);
			}
			catch (Exception e)
			{
				LogService.Error("Unable to clear part map: " + e);
			}
		}
	}
}
