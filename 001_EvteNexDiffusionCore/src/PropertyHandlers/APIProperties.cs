using System;
using System.Collections.Generic;
using System.Reflection;

using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.PropertyHandler;
using EvteNex.DiffusionCore.Logging;

using EvteNex.DiffusionCore.Threading;

namespace EvteNex.DiffusionCore.PropertyHandlers
{
	/// <summary>
	/// Holds client settings in static state. Getters read a value from the registered handler once
	/// and cache it in a nullable field, and setters update the cache and write the value back
	/// through the handler.
	/// </summary>
	public static class APIProperties
	{
      /// <summary>
      /// Static field initializers run before this body, so theProperties already exists when the
      /// handler is registered below.
      /// </summary>
      static APIProperties()
      {
         // This goes through the property setter, which creates the single-thread TaskScheduler,
         // so TaskScheduler is set as soon as the type is initialised.
         MultiThreadedInboundMessageDispatch = false;
         TCPReceiveBufferSize = SSLReceiveBufferSize = 4096;
         // GetProperty and SetProperty look handlers up by this name. The Dictionary indexer
         // throws KeyNotFoundException for any other name.
         theProperties.Add(DiffusionProperties.propertiesName, DiffusionProperties.Instance);
      }
      /// <summary>
      /// Defines whether server session detail is enabled.
      /// Default = false
      /// </summary>
      public static bool ServerSessionDetailEnabled
      {
         get;
         set;
      }

      /// <summary>
      /// Defines whether the API writes messages asychronously or synchronously.
      /// Default = false
      /// </summary>
      public static bool FastWrites
      {
         get;
         set;
      }

      /// <summary>
      /// Defines the size (in bytes) of the buffer used to read data from
      /// the socket.
      /// Default = 4096
      /// </summary>
      public static int TCPReceiveBufferSize
      {
         get;
         set;
      }

      /// <summary>
      /// Defines the size (in bytes) of the buffer used to read data from
      /// the socket.
      /// Default = 4096
      /// </summary>
      public static int SSLReceiveBufferSize
      {
         get;
         set;
      }

      /// <summary>
      /// Every call to SetMaximumMessageDispatchThreads replaces this with a new scheduler. Code
      /// that captured an earlier instance keeps using it.
      /// </summary>
      public static LimitedConcurrencyLevelTaskScheduler TaskScheduler
      {
         get;
         private set;
      }

		/// <summary>
		/// Defines whether the API is singleThreaded or multiThreaded.
      /// Default = false
		/// </summary>
		public static bool MultiThreadedInboundMessageDispatch
		{
         get { return _multiThreadedInboundMessageDispatch; }
			set
			{
				_multiThreadedInboundMessageDispatch = value;
				// True gives 25 dispatch threads and false gives 1; the stored flag and the
				// scheduler are changed together.
				if (value) // multiThreaded
				{
					SetMultiThreadedMode();
				}
				else // singleThreaded
				{
					SetSingleThreadedMode();
				}
			}
		}

		/// <summary>
		/// Sets the number of threads to be 1 (single-threaded mode).
		/// </summary>
		public static void SetSingleThreadedMode()
		{
          SetMaximumMessageDispatchThreads(1);
		}

		/// <summary>
		/// Sets the number of threads to be 25 (multi-threaded mode).
		/// </summary>
		public static void SetMultiThreadedMode()
		{
         SetMaximumMessageDispatchThreads(25);
		}

		/// <summary>
		/// Sets the maximum number of threads that the APi can use to
		/// dispatch messages.
		/// </summary>
		public static void SetMaximumMessageDispatchThreads(int threads)
		{
         // The thread count is passed on as given, with no range check here.
         TaskScheduler = new LimitedConcurrencyLevelTaskScheduler(threads);
		}

		/// <summary>
		/// Gets the maximum number of threads that the APi can use to
		/// dispatch messages.
		/// </summary>
		public static int GetMaximumMessageDispatchThreads()
		{
         return TaskScheduler.MaximumConcurrencyLevel;
		}

		/// <summary>
		/// Defines how many bytes of message length are sent in messages.
      /// Can be 1, 2 or 4.  Default = 4
		/// </summary>
      /// This property is not dynamically settable.  It must be set prior to
      /// creating any API Services, otherwise it may behave unpredictably.
		public static int GetMessageLengthSize()
		{
			return GetMessageLengthSizeImpl();
		}

		/// <summary>
		/// Defines the maximum size of any individual message in bytes.
      /// Default = 4096.
		/// </summary>
      /// This property is not dynamically settable.  It must be set prior to
      /// creating any API Services, otherwise it may behave unpredictably.
		public static int GetMaximumMessageSize()
		{
			return GetMaximumMessageSizeImpl();
		}
		public static int GetDefaultLoadMessageCapacity()
		{
			return GetDefaultLoadMessageCapacityImpl();
		}
		public static int GetDefaultDeltaMessageCapacity()
		{
			return GetDefaultDeltaMessageCapacityImpl();
		}
		public static void SetDefaultLoadMessageCapacity(int capacity)
		{
			SetDefaultLoadMessageCapacityImpl(capacity);
		}
		public static void SetDefaultDeltaMessageCapacity(int capacity)
		{
			SetDefaultDeltaMessageCapacityImpl(capacity);
		}
		/// <summary>
		/// Gets the connection timeout (in ms).
		/// </summary>
		public static int GetConnectionTimeout()
		{
			return GetConnectionTimeoutImpl();
		}
		/// <summary>
		/// Sets the connection timeout (in ms).
		/// </summary>
		public static void SetConnectionTimeout(int timeout)
		{
			SetConnectionTimeoutImpl(timeout);
		}
		/// <summary>
		/// Defines how many bytes of message length are sent in messages.
		/// </summary>
		/// <remarks>
		/// Size indicates how many bytes of message length are sent in messages.
		/// <para>Can be 1,2 or 4</para>
		/// Default is 4
		/// <para>This property is not dynamically settable. It must be set prior to
		/// creating any API Services, otherwise it may behave unpredictably.</para>
		/// </remarks>
		public static void SetMessageLengthSize(int size)
		{
			SetMessageLengthSizeImpl(size);
		}
		/// <summary>
		/// Defines the maximum size allowed for a Diffusion message.
		/// </summary>
		/// <remarks>
		/// <para>This property is not dynamically settable. It must be set prior to
		/// creating any API Services, otherwise it may behave unpredictably.</para>
		/// </remarks>
      /// <param name="size">The new maximum message size.</param>
		public static void SetMaximumMessageSize(int size)
		{
			SetMaximumMessageSizeImpl(size);
		}

		/// <summary>
		/// Follows the same pattern as the maximum message size; unparseable text falls back to
		/// 4096.
		/// </summary>
		private static int GetDefaultLoadMessageCapacityImpl()
		{
			if(defaultLoadMessageCapacity == null)
			{
				string thePropertyValue = GetProperty(DiffusionProperties.propertiesName, DiffusionProperties.defaultLoadMessageCapacity);
				if(thePropertyValue != null)
				{
					int value = 0;
					defaultLoadMessageCapacity = int.TryParse(thePropertyValue, out value) ? value : 4096;
					return (int) defaultLoadMessageCapacity;
				}
			}
			else
			{
				if(defaultLoadMessageCapacity != null)
					return(int) defaultLoadMessageCapacity;
			}

			throw new Exception();
		}
		private static int GetDefaultDeltaMessageCapacityImpl()
		{
			if(defaultDeltaMessageCapacity == null)
			{
				string thePropertyValue = GetProperty(DiffusionProperties.propertiesName, DiffusionProperties.defaultDeltaMessageCapacity);
				if(thePropertyValue != null)
				{
					int value = 0;
					defaultDeltaMessageCapacity = int.TryParse(thePropertyValue, out value) ? value : 4096;
					return (int) defaultDeltaMessageCapacity;
				}
			}
			else
			{
				if(defaultDeltaMessageCapacity != null)
					return(int) defaultDeltaMessageCapacity;
			}

			throw new Exception();
		}

		/// <summary>
		/// Reads the handler value on first use only. A parsed value other than 1, 2 or 4 is logged
		/// and replaced by defaultMessageLengthSize, and text that does not parse is replaced
		/// silently. If neither the cache nor the handler has a value, this throws.
		/// </summary>
		private static int GetMessageLengthSizeImpl()
		{
			if(theMessageLengthSize == null)
			{
				string thePropertyValue = GetProperty(DiffusionProperties.propertiesName, DiffusionProperties.messageLengthSize);
				if(thePropertyValue != null)
				{
					int value = 0;
					if(int.TryParse(thePropertyValue, out value))
					{
						theMessageLengthSize = value;
						switch(theMessageLengthSize)
						{
							case 4:
							case 2:
							case 1:
								break;
							default:
							LogService.Info(DiffusionProperties.messageLengthSize + " - invalid value " + thePropertyValue + ", " + defaultMessageLengthSize + " assumed.");
							theMessageLengthSize = defaultMessageLengthSize;
							break;
						}
					}
					else
					{
						theMessageLengthSize = defaultMessageLengthSize;
					}
				}
			}

			if(theMessageLengthSize != null)
				return(int) theMessageLengthSize;

			throw new Exception();
		}

		private static void SetMessageLengthSizeImpl(int size)
		{
			if(size != 1 && size != 2 && size != 4)
				throw new DiffusionAPIException("Invalid message length size " + size + " - must be 1, 2 or 4.");

			// After the new size is stored, a current maximum message size above MessageUtils'
			// upper bound is lowered to that bound. That write also goes to the handler.
			theMessageLengthSize = size;

			int maximumMessageSize = GetMaximumMessageSizeImpl();
			int maximumMaximumMessageSize = 
				Messaging.MessageUtils.GetMaximumMaximumMessageSize();

			if(maximumMessageSize > maximumMaximumMessageSize)
				SetMaximumMessageSizeImpl(maximumMaximumMessageSize);
		}

		/// <summary>
		/// On first use, the maxMessageSize property is parsed, and unparseable text falls back to
		/// defaultMaximumMessageSize (4096). Every later call returns the cached value without
		/// consulting the handler.
		/// </summary>
		private static int GetMaximumMessageSizeImpl()
		{
			if(theMaximumMessageSize == null)
			{
				string thePropertyValue = GetProperty(DiffusionProperties.propertiesName, DiffusionProperties.maxMessageSize);
				if(thePropertyValue != null)
				{
					int value = 0;
					theMaximumMessageSize = int.TryParse(thePropertyValue, out value) ? value : defaultMaximumMessageSize;
					return (int) theMaximumMessageSize;
				}
			}
			else
			{
				return (int) theMaximumMessageSize;
			}

			throw new Exception();
		}
		/// <summary>
		/// Follows the same pattern as the maximum message size. Unparseable text falls back to
		/// defaultConnectionTimeout, which is 5000 ms.
		/// </summary>
		private static int GetConnectionTimeoutImpl()
		{
			if(theConnectionTimeout == null)
			{
				string thePropertyValue = GetProperty(DiffusionProperties.propertiesName, DiffusionProperties.connectionTimeout);
				if(thePropertyValue != null)
				{
					int value = 0;
					theConnectionTimeout = int.TryParse(thePropertyValue, out value) ? value : defaultConnectionTimeout;
					return (int) theConnectionTimeout;
				}
			}
			else
			{
				return (int) theConnectionTimeout;
			}

			throw new Exception();
		}
		private static void SetConnectionTimeoutImpl(int timeout)
		{
			// Zero and negative timeouts are rejected before anything is stored.
			if(timeout < 1)
				throw new ArgumentException("Timeout invalid.");

			theConnectionTimeout = timeout;
			// Writing through keeps the handler and the cache holding the same value.
			SetProperty(DiffusionProperties.propertiesName, DiffusionProperties.connectionTimeout, theConnectionTimeout.ToString());
		}
		private static void SetMaximumMessageSizeImpl(int size)
		{
			// Accepted range is inclusive at both ends: from GetMinimumMaximumMessageSize up to
			// GetMaximumMaximumMessageSize.
			if(size < Messaging.MessageUtils.GetMinimumMaximumMessageSize())
				throw new DiffusionPropertyException("Message size too small - must be > " + Messaging.MessageUtils.GetMinimumMaximumMessageSize());

			if(size > Messaging.MessageUtils.GetMaximumMaximumMessageSize())
				throw new DiffusionPropertyException("Message size too large - must not be greater than " + Messaging.MessageUtils.GetMaximumMaximumMessageSize());

			theMaximumMessageSize = size;
			SetProperty(DiffusionProperties.propertiesName, DiffusionProperties.maxMessageSize, theMaximumMessageSize.ToString());
		}
		/// <summary>
		/// Any int is accepted, including zero and negatives.
		/// </summary>
		private static void SetDefaultLoadMessageCapacityImpl(int capacity)
		{
			defaultLoadMessageCapacity = capacity;
			SetProperty(DiffusionProperties.propertiesName, DiffusionProperties.defaultLoadMessageCapacity, defaultLoadMessageCapacity.ToString());
		}
		private static void SetDefaultDeltaMessageCapacityImpl(int capacity)
		{
			defaultDeltaMessageCapacity = capacity;
			SetProperty(DiffusionProperties.propertiesName, DiffusionProperties.defaultDeltaMessageCapacity, defaultDeltaMessageCapacity.ToString());
		}
		/// <summary>
		/// An unregistered type name throws from the indexer. The null check only covers a name
		/// registered with a null handler.
		/// </summary>
		private static string GetProperty(string type, string key)
		{
			string property = null;

			IPropertyHandler theHandler = theProperties[type];
			if(theHandler != null)
				property = theHandler.GetProperty(key);

			return property;
		}
		private static void SetProperty(string type, string key, string value)
		{
			IPropertyHandler theHandler = theProperties[type];
			if(theHandler != null)
				theHandler.SetProperty(key, value);
		}

		/// <summary>
		/// These public defaults apply only when a stored value does not parse, or when the length
		/// size is not 1, 2 or 4.
		/// </summary>
		public static int defaultMessageLengthSize = 4;
		public static int defaultMaximumMessageSize = 4096;
		public static int defaultConnectionTimeout = 5000;

		private static int? defaultLoadMessageCapacity;
		private static int? defaultDeltaMessageCapacity;

		private static readonly Dictionary<string, IPropertyHandler> theProperties = new Dictionary<string, IPropertyHandler>();

		/// <summary>
		/// Null means the value has not been read from the handler yet.
		/// </summary>
		private static int? theMessageLengthSize = null;
		private static int? theMaximumMessageSize = null;
		private static int? theConnectionTimeout = null;
		private static int maxThreads = 1;
		private static bool _multiThreadedInboundMessageDispatch;
	}
}
