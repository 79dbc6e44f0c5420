/*
 * Tracks topic messages that are waiting for an acknowledgement, each with its own one-shot
 * thread-pool timeout. ServerAckManager keeps the pending ServerAck entries in a static multi-map
 * keyed by the message's AckId, and every access locks that map. Building a ServerAck schedules
 * its timeout through ScheduleAck. Whichever of ReceiveAck or the timeout first reaches
 * ServerAck.Cancel decides the outcome: that path reports acknowledged or not acknowledged, to a
 * listener or to events, and drops the entry. CloseDown cancels every pending timer and empties
 * the map.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

using EvteNex.DiffusionCore.ExtensionMethods;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Logging;

using Timer = System.Timers.Timer;

using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.Messaging.Ack
{
    /// <summary>
    /// Holds one pending acknowledgement for one message; the only state that changes after
    /// construction is the handle container.
    /// </summary>
    class ServerAck
    {
        private readonly EventHandler<MessageEventArgs<TopicMessageImpl>> theAckEvent;
        private readonly IDiffusionClientConnector theConnector;
        private readonly IServerAckListener theListener;
        private readonly ITopicMessage theMessage;
        private readonly EventHandler<MessageEventArgs<TopicMessageImpl>> theNonAckEvent;
        private readonly bool usingEvents;
        /// <summary>
        /// Not readonly because Cancel swaps it to null with Interlocked.Exchange; null means the
        /// wait has already been unregistered.
        /// </summary>
        private ThreadingHandleContainer theHandleContainer;

        public ServerAck(ITopicMessage message, IServerAckListener listener, long timeout)
        {
            theMessage = message;
            theListener = listener;

            // The timeout starts as soon as the object is built; the long overload of
            // RegisterWaitForSingleObject reads it as milliseconds.
            theHandleContainer = ServerAckManager.ScheduleAck(Run, timeout);
        }

        public ServerAck(IDiffusionClientConnector connector, ITopicMessage message,
            EventHandler<MessageEventArgs<TopicMessageImpl>> ackEvent, EventHandler<MessageEventArgs<TopicMessageImpl>> nonAckEvent,long timeout)
        {
            // Only this constructor sets the events and usingEvents; the listener stays null here,
            // so only the events report.
            usingEvents = true;
            theConnector = connector;
            theMessage = message;
            theAckEvent = ackEvent;
            theNonAckEvent = nonAckEvent;

            theHandleContainer = ServerAckManager.ScheduleAck(Run, timeout);
        }

        public void RaiseMessageAcknowledged()
        {
            if (usingEvents)
            {
                // The cast gives null for an ITopicMessage that is not a TopicMessageImpl, and the
                // event args then carry a null message.
                theAckEvent.Raise(this, new MessageEventArgs<TopicMessageImpl>(theMessage as TopicMessageImpl, theConnector));
            }
            if (theListener != null)
            {
                theListener.MessageAcknowledged(theMessage);
            }
        }

        /// <summary>
        /// Unregistering stops the pending timeout. The container is taken in one step, so of the
        /// timeout and a received ack only the first gets true and reports; later calls get false.
        /// </summary>
        public bool Cancel()
        {
            var container = Interlocked.Exchange(ref theHandleContainer, null);
            if (container == null)
            {
                return false;
            }
            container.UnregisterResetEvent();
            return true;
        }

        public void Run(object stateInfo, bool timedOut)
        {
            // Cancel runs first so the one-shot wait is unregistered before any listener is
            // notified; when the ack was received first, nothing is reported. The timed-out ack
            // leaves the manager.
            if (!Cancel())
            {
                return;
            }
            // Removes only this instance, so other entries registered under the same AckId keep
            // waiting.
            ServerAckManager.RemoveAck(theMessage.AckId, this);

            try
            {
                if (usingEvents)
                {
                    theNonAckEvent.Raise(this, new MessageEventArgs<TopicMessageImpl>(theMessage as TopicMessageImpl, theConnector));
                }
                if (theListener != null)
                {
                    theListener.MessageNotAcknowledged(theMessage);
                }
            }
            catch (Exception e)
            {
                // Exceptions from handlers are caught so they do not escape the pool thread; only
                // the exception message is logged.
                LogService.Error("Exception when attempting to call an acknowledgement method: " + e.Message);
            }
        }
    }

    public static class ServerAckManager
    {
        /// <summary>
        /// Built to allow duplicate values per key, so several pending acks can share one id; all
        /// reads and writes lock this instance.
        /// </summary>
        private static readonly MultiDictionary<string, ServerAck> theAcks = new MultiDictionary<string, ServerAck>(true);

        private static int _theAckNumber;

        /// <summary>
        /// The counter increments atomically, so callers on different threads get different ids.
        /// </summary>
        public static string NextMessageId()
        {
            return NextMessageIdImpl();
        }

        public static void CreateAck(ITopicMessage  message, IServerAckListener listener, long timeout)
        {
            CreateAckImpl(message, listener, timeout);
        }

        public static void CreateAck(IDiffusionClientConnector connector, ITopicMessage message, EventHandler<MessageEventArgs<TopicMessageImpl>> received, 
            EventHandler<MessageEventArgs<TopicMessageImpl>> notReceived, long timeout)
        {
            CreateAckImpl(connector, message, received, notReceived, timeout);
        }

        public static void ReceiveAck(string id)
        {
            ReceiveAckImpl(id);
        }

        /// <summary>
        /// The event is never signalled here, so the callback runs only on timeout, with timedOut
        /// true; executeOnlyOnce makes it fire at most once. A timeout of -1 waits forever, and
        /// values below -1 throw.
        /// </summary>
        public static ThreadingHandleContainer ScheduleAck(WaitOrTimerCallback ack, long timeout)
        {
            var waitObject = new AutoResetEvent(false);
            var handle = ThreadPool.RegisterWaitForSingleObject(waitObject,
                          ack,
                          waitObject,
                          timeout,
                          true);

            return new ThreadingHandleContainer(handle, waitObject);
        }

        public static void CloseDown()
        {
            CloseDownImpl();
        }

        private static string NextMessageIdImpl()
        {
            // Ids are decimal strings "1", "2", and so on, counting up for each call.
            return Convert.ToString(Interlocked.Increment(ref _theAckNumber));
        }

        private static void CreateAckImpl(ITopicMessage message, IServerAckListener listener, long timeout)
        {
            var id = message.AckId;

            lock (theAcks)
            {
                theAcks.Add(id, new ServerAck(message, listener, timeout));
            }
        }

        private static void CreateAckImpl(IDiffusionClientConnector connector, ITopicMessage message, EventHandler<MessageEventArgs<TopicMessageImpl>> received,
            EventHandler<MessageEventArgs<TopicMessageImpl>> notReceived, long timeout)
        {
            var id = message.AckId;
            lock (theAcks)
            {
                theAcks.Add(id, new ServerAck(connector, message, received, notReceived, timeout));
            }
        }

        private static void ReceiveAckImpl(string id)
        {
            try
            {
                // An unknown id throws inside the try and is ignored; an ack whose timeout already
                // fired is not reported again.
                lock (theAcks)
                {
                    ICollection<ServerAck> acks = theAcks[id];
                    foreach (ServerAck ack in acks)
                    {
                        // False means the timeout got there first, and its Run has already
                        // reported or will report the non-acknowledgement.
                        if (!ack.Cancel())
                        {
                            continue;
                        }
                        LogService.Info(string.Format("Received Ack message id '{0}' from server.", id));

                        // Handlers run while the lock is held, so a handler that creates or
                        // receives acks on another thread blocks until it is released.
                        ack.RaiseMessageAcknowledged();
                    }
                    // Drops every entry under the id, including any whose timeout has already
                    // fired.
                    theAcks.Remove(id);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void CloseDownImpl()
        {
            // Cancel returns false for an ack whose timeout already fired, so every pending timer
            // is stopped and Clear runs.
            lock (theAcks)
            {
                foreach (var item in theAcks.KeyValuePairs)
                {
                    // A timeout that fires after this cancel loses the race, so closing down
                    // produces no not-acknowledged reports.
                    item.Value.Cancel();
                }
                theAcks.Clear();
            }
        }

        /// <summary>
        /// Run calls this after it wins Cancel.
        /// </summary>
        internal static void RemoveAck(string id, ServerAck ack)
        {
            lock (theAcks)
            {
                theAcks.Remove(id, ack);
            }
        }
    }

    /// <summary>
    /// Pairs a registered wait with the event it waits on, so both can be released together.
    /// </summary>
    public class ThreadingHandleContainer
    {
        public ThreadingHandleContainer(RegisteredWaitHandle waitHandle, AutoResetEvent resetEvent)
        {
            WaitHandle = waitHandle;
            ResetEvent = resetEvent;
        }

        public RegisteredWaitHandle WaitHandle { get; set; }
        public AutoResetEvent ResetEvent { get; set; }

        public void UnregisterResetEvent()
        {
            // Passing the event to Unregister makes the thread pool signal it once the registered
            // wait has been removed.
            WaitHandle.Unregister(ResetEvent);
        }
    }
}
