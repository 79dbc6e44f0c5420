namespace EvteNex.DiffusionCore.Connection.Services
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    using EvteNex.DiffusionCore.Connection.Interfaces;
    using EvteNex.DiffusionCore.ExtensionMethods;
    using EvteNex.DiffusionCore.Logging;
    using EvteNex.DiffusionCore.Messaging;
    using EvteNex.DiffusionCore.Messaging.Enums;
    using EvteNex.DiffusionCore.Messaging.Topic;

    /// <summary>
    /// Diffusion Ping Service class.
    /// </summary>
    public class DiffusionPingService : IServerConnectionListener, ITopicListener
    {
        /// <summary>
        /// Gets or sets the diffusion topic connector.
        /// </summary>
        private IDiffusionTopicConnector TopicConnector { get; set; }

        /// <summary>
        /// Gets or sets the ping receiver service.
        /// </summary>
        private IDiffusionPingService PingReceiver { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to automatically stop the ping service
        /// if the client disconnects from a server.
        /// </summary>
        public bool AutoStop { get; set; }

        /// <summary>
        /// Gets or sets the length of time before the ping service is reactivated after
        /// receiving a message from a server.
        /// </summary>
        public int InactivityPeriod { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the service is sending messages or not.
        /// </summary>
        public bool SendingMessages { get; set; }

        /// <summary>
        /// Gets or sets thenumber of messages to send.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Gets or sets the send frequency in milliseconds.
        /// </summary>
        public int Frequency { get; set; }

        /// <summary>
        /// Event that is thrown when the ping service has started sending pings.
        /// </summary>
        public event EventHandler<EventArgs> Started;

        /// <summary>
        /// Event thrown when the ping service has stopped sending pings.
        /// </summary>
        public event EventHandler<EventArgs> Stopped;

        /// <summary>
        /// Event thrown when the ping service has sent a ping to the Diffusion server.
        /// </summary>
        public event EventHandler<PingServiceEventArgs> OnPing;

        /// <summary>
        /// Timer that Sends pings at a configured interval.
        /// </summary>
        private Timer theHeartbeatTimer;

        /// <summary>
        /// Timer that reactivates the ping service if the server hasn't received any messages
        /// within a configured length of time.
        /// </summary>
        private Timer theInactivityTimer;

        /// <summary>
        /// The stopwatch used to measure time between messages.
        /// </summary>
        private Stopwatch theInactivityStopwatch;

        /// <summary>
        /// A count of the number of pings sent.
        /// </summary>
        private int theCurrentCount;

        /// <summary>
        /// Whether a server message has paused the heartbeat since it last resumed.
        /// </summary>
        private volatile bool theHeartbeatPaused;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffusionPingService"/> class.
        /// </summary>
        /// <param name="topicConnector">
        /// The topic connector.
        /// </param>
        /// <param name="receiver">
        /// The receiver.
        /// </param>
        public DiffusionPingService(IDiffusionTopicConnector topicConnector, IDiffusionPingService receiver)
        {
            // Default of five seconds; server traffic within this window keeps the heartbeat
            // paused.
            this.InactivityPeriod = 5000;
            this.TopicConnector = topicConnector;
            this.PingReceiver = receiver;
            // A frequency of zero makes Start send a single ping instead of creating timers, so
            // the default is one-shot.
            this.Frequency = 0;

            this.DoInitialise();
        }

        /// <summary>
        /// Start the service.
        /// </summary>
        public void Start()
        {
            LogService.Info(string.Empty);

            // Frequency 0 would give a zero timer period and Count 1 needs no repetition, so
            // either sends one ping at once and creates no timers.
            if (this.Frequency == 0 || this.Count == 1)
            {
                this.PingReceiver.ApiDoSendPingMessage();
            }
            else
            {
                LogService.Info("Starting heartbeat service");

                // The stopwatch measures time since the last server message; HandleTopicMessage
                // restarts it and the inactivity callback compares it with InactivityPeriod.
                this.theInactivityStopwatch.Start();

                this.SendingMessages = true;
                this.theHeartbeatPaused = false;
                // Due time 0 makes the first ping fire immediately, then every Frequency
                // milliseconds.
                this.theHeartbeatTimer = new Timer(this.TheMessageTimerCallback, null, 0, this.Frequency);
                // Checks once a second whether the server has been quiet long enough to resume
                // pinging.
                this.theInactivityTimer = new Timer(this.TheInactivityTimerCallback, null, 0, 1000);
            }

            this.Started.Raise(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stop the Service.
        /// </summary>
        public void Stop()
        {
            LogService.Info("Stopping ping service.");

            this.SendingMessages = false;
            // Resetting the counter lets a later Start send a full Count pings again.
            this.theCurrentCount = 0;

            try
            {
                // Timers exist only if Start took the repeating branch; a one-shot start leaves
                // them null.
                if (this.theHeartbeatTimer != null && this.theInactivityTimer != null)
                {
                    // Period -1 halts further callbacks before disposal so no ping fires during
                    // teardown.
                    this.theHeartbeatTimer.Change(-1, -1);
                    this.theInactivityTimer.Change(-1, -1);

                    this.theHeartbeatTimer.Dispose();
                    this.theInactivityTimer.Dispose();

                    this.theInactivityStopwatch.Stop();
                }
            }
            catch (ObjectDisposedException)
            {
            }

            // Raised even when no timers ran, so listeners see a Stopped for every Stop call.
            this.Stopped.Raise(this, EventArgs.Empty);
        }

        /// <summary>
        /// Do initialisation.
        /// </summary>
        private void DoInitialise()
        {
            // Registers as a global topic listener so every incoming server message reaches
            // HandleTopicMessage and pauses the heartbeat.
            this.TopicConnector.AddGlobalTopicListener(this);
            this.theInactivityStopwatch = new Stopwatch();
        }

        /// <summary>
        /// The callback for sending a message.
        /// </summary>
        /// <param name="stateInfo">
        /// The message timer callback.
        /// </param>
        private void TheMessageTimerCallback(object stateInfo)
        {
            LogService.Info(string.Empty);

            // Send ping
            if (++this.theCurrentCount <= this.Count)
            {
                this.PingReceiver.ApiDoSendPingMessage();
                this.OnPing.Raise(this, new PingServiceEventArgs(this.theCurrentCount));
            }
            else
            {
                // Stop runs on the timer thread and disposes this same timer; the
                // ObjectDisposedException catch in Stop covers the overlap.
                this.Stop();
            }
        }

        /// <summary>
        /// The callback for the inactivity timer.
        /// </summary>
        /// <param name="stateInfo">
        /// The state information.
        /// </param>
        private void TheInactivityTimerCallback(object stateInfo)
        {
            // Example: InactivityPeriod 5000 and 5200 ms since the last message resumes pings;
            // checked at the one-second granularity of the inactivity timer.
            if (this.theHeartbeatPaused && this.theInactivityStopwatch.ElapsedMilliseconds > this.InactivityPeriod)
            {
                LogService.Info("Restarting heartbeat timer...");

                // Clearing the paused flag here prevents the heartbeat being rescheduled on every
                // later inactivity tick.
                this.theHeartbeatPaused = false;
                this.theInactivityStopwatch.Restart();
                try
                {
                    // The first resumed ping comes one Frequency after this point rather than
                    // immediately.
                    this.theHeartbeatTimer.Change(this.Frequency, this.Frequency);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Not Used by the service so is empty.
        /// </summary>
        /// <param name="connector">
        /// The connector.
        /// </param>
        public void ServerConnected(IDiffusionClientConnector connector)
        {
        }

        /// <summary>
        /// Not used by the service so is empty.
        /// </summary>
        /// <param name="connector">
        /// The connector.
        /// </param>
        /// <param name="args">
        /// The args
        /// </param>
        public void ServerConnectionAttemptFailed(IDiffusionClientConnector connector, ServerClosedEventArgs args)
        {
        }

        /// <summary>
        /// Not used by the service so is empty.
        /// </summary>
        /// <param name="connector">
        /// The connector.
        /// </param>
        /// <param name="topicName">
        /// The topic name.
        /// </param>
        /// <param name="statusType">
        /// The status type.
        /// </param>
        public void ServerTopicStatusChanged(IDiffusionClientConnector connector, string topicName, TopicStatus statusType)
        {
        }

        /// <summary>
        /// Not used by the service so is empty.
        /// </summary>
        /// <param name="connector">
        /// The connector.
        /// </param>
        /// <param name="credentials">
        /// The credentials.
        /// </param>
        public void ServerRejectedCredentials(IDiffusionClientConnector connector, Credentials credentials)
        {
        }

        /// <summary>
        /// Called when the server has disconnected.
        /// </summary>
        /// <param name="connector">
        /// The connector.
        /// </param>
        /// <param name="args">
        /// The args
        /// </param>
        public void ServerDisconnected(IDiffusionClientConnector connector, ServerClosedEventArgs args)
        {
            // Without AutoStop the heartbeat keeps pinging through a disconnect.
            if (this.AutoStop)
            {
                this.Stop();
            }
        }

        /// <summary>
        /// Handle a message received from the diffusion server.
        /// </summary>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <returns>
        /// True if the message was handled.
        /// </returns>
        public bool HandleTopicMessage(IMessageSource source, ITopicMessage message)
        {
            try
            {
                // Null until a repeating Start, so messages before that leave nothing to pause.
                if (this.theHeartbeatTimer != null)
                {
                    // Reset the inactivity timer.
                    this.theHeartbeatTimer.Change(-1, -1);
                    this.theHeartbeatPaused = true;
                    // Restarting makes the inactivity period count from this latest message.
                    this.theInactivityStopwatch.Restart();
                }
            }
            catch (Exception)
            {
            }

            // Returning false leaves the message unclaimed so other listeners still handle it.
            return false;
        }
    }
}
