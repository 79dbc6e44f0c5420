/*
 * Queues outgoing topic and fetch messages and hands them to an ITimedMessageSender at a fixed
 * rate. Start begins a timer, and each tick dequeues and sends at most one message; a tick that
 * finds the queue empty stops the timer and sets IsRunning to false. SendAllMessages instead
 * drains the whole queue on a background task and then calls Stop. Stop sets the queue field to
 * null, so the Enqueue methods and Start each recreate it before use.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;

using Timing = EvteNex.DiffusionCore.Timing;

using Topic = EvteNex.DiffusionCore.Messaging.Topic;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Services
{
    public class TimedMessageSendingService
    {
        private Timing.Timer theMessageTimer;
        /// <summary>
        /// Null after Stop; readers copy it into a local first so that a concurrent Stop cannot
        /// null it between the check and the dequeue.
        /// </summary>
        private ConcurrentQueue<MessageImpl> theMessageQueue;

        public bool IsRunning { get; set; }

        private ITimedMessageSender MessageSender { get; set; }

        public TimedMessageSendingService(ITimedMessageSender sender)
        {
            theMessageQueue = new ConcurrentQueue<MessageImpl>();
            MessageSender = sender;
        }
        public void EnqueueMessage(Topic::ITopicMessage message)
        {
            if (theMessageQueue == null)
            {
                theMessageQueue = new ConcurrentQueue<MessageImpl>();
            }

            // A message that is not a MessageImpl is queued as null, and SendMessage later sends
            // nothing for it.
            theMessageQueue.Enqueue(message as MessageImpl);
        }

        public void EnqueueMessage(FetchMessage message)
        {
            if (theMessageQueue == null)
            {
                theMessageQueue = new ConcurrentQueue<MessageImpl>();
            }

            theMessageQueue.Enqueue(message);
        }

        public void EnqueueMessage(MessageImpl message)
        {
            if (theMessageQueue == null)
            {
                theMessageQueue = new ConcurrentQueue<MessageImpl>();
            }

            theMessageQueue.Enqueue(message);
        }

        public void Start(int frequency)
        {
            if (theMessageQueue == null)
            {
                theMessageQueue = new ConcurrentQueue<MessageImpl>();
            }

            // IsRunning is set before the timer starts, and ProcessAndSendNextMessage clears it
            // once the queue runs dry, so it reflects the timer rather than the queue.
            IsRunning = true;
            StartMessageTimer(frequency);
        }

        public void Stop()
        {
            IsRunning = false;

            if (theMessageTimer != null)
            {
                theMessageTimer.Stop();
            }

            theMessageQueue = null;
        }
        
        public void SendAllMessages()
        {
            Task.Factory.StartNew(() =>
                {
                    // Each message is dequeued before it is sent, so the timer cannot send it too.
                    var queue = theMessageQueue;
                    MessageImpl message;

                    while (queue != null && queue.TryDequeue(out message))
                    {
                        SendMessage(message);
                    }

                    // Stop runs after the loop, so the timer ends, and messages enqueued after the
                    // loop finished but before Stop are discarded with the queue.
                    Stop();
                });
        }

        private void StartMessageTimer(int frequency)
        {
            // The period is the frequency value passed to Start. A timer from an earlier Start is
            // stopped, so only one sends.
            if (theMessageTimer != null)
            {
                theMessageTimer.Stop();
            }

            theMessageTimer = new Timing.Timer {Period = frequency};
            theMessageTimer.Tick += TheMessageTimerTick;
            theMessageTimer.Start();
        }

        private void TheMessageTimerTick(object sender, EventArgs e)
        {
            ProcessAndSendNextMessage();
        }

        private void ProcessAndSendNextMessage()
        {
            var queue = theMessageQueue;

            if (queue == null)
            {
                return;
            }

            if (queue.Count > 0)
            {
                MessageImpl message;

                if (queue.TryDequeue(out message))
                {
                    SendMessage(message);
                }
            }
            else
            {
                // An empty queue ends the timed run; a message enqueued later waits until Start is
                // called again.
                theMessageTimer.Stop();
                IsRunning = false;
            }
        }

        private void SendMessage(MessageImpl message)
        {
            try
            {
                // Only topic messages and fetch messages are sent; any other MessageImpl is
                // dequeued and dropped without logging.
                if (message is Topic::TopicMessageImpl)
                {
                    MessageSender.ApiDoSendMessage(message as Topic::ITopicMessage);
                }
                else if (message is FetchMessage)
                {
                    MessageSender.ApiSendFetchMessage(message as FetchMessage);
                }
            }
            catch (DiffusionAPIException ex)
            {
                // Failures of this exception type are logged and swallowed, so one failed message
                // does not stop later ticks or the drain loop; other exception types propagate.
                LogService.Error("Problem when attempting to send message: " + ex.Message);
            }
        }
    }
}
