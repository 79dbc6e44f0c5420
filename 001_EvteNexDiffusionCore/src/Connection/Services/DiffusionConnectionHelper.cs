namespace EvteNex.DiffusionCore.Connection.Services
{
    using System;
    using System.Timers;

    using EvteNex.DiffusionCore.Connection.Interfaces;
    using EvteNex.DiffusionCore.ExtensionMethods;
    using EvteNex.DiffusionCore.Logging;
    using EvteNex.DiffusionCore.Messaging;
    using EvteNex.DiffusionCore.Messaging.Topic;

    /// <summary>
    /// Extendable class that allows for increasining the functionality of the client implementing
    /// IDiffusionReconnectorEvents. - Once this service is closed the service cannot be restarted.
    /// </summary>
    public class DiffusionConnectionHelper : IDiffusionReconnectorEvents
    {
        /// <summary>
        /// The diffusion client events, used to subscribe to client events.
        /// </summary>
        private readonly IDiffusionClientEvents theEventHandler;

        #region Private Data

        /// <summary>
        /// A flag to determine if the connection service will attempt to reconnect on a
        /// disconnection.
        /// </summary>
        private bool isEnabled;

        /// <summary>
        /// The interval between reconnection attempts.
        /// </summary>
        private int reconnectInterval;

        /// <summary>
        /// The current connection attempt.
        /// </summary>
        private int currentReconnectionCount;

        /// <summary>
        /// Timer to determine when a reconnection attempt is made.
        /// </summary>
        private Timer theReconnectionTimer;
        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether the service is enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return this.isEnabled;
            }

            set
            {
                this.isEnabled = value;

                // Disabling stops any pending attempt and detaches from client events, so
                // disconnects no longer trigger reconnects.
                if (!this.isEnabled)
                {
                    this.theReconnectionTimer.Stop();
                    this.DoEventUnsubscriptions();
                }
                else
                {
                    // Unsubscribing first keeps handlers from being attached twice when Enabled is
                    // set true repeatedly.
                    this.DoEventUnsubscriptions();
                    this.DoEventSubscriptions();
                }

                // Raised on every assignment, including when the value does not change.
                this.EnabledChanged.Raise(this, new DiffusionReconnectionEventArgs(this.currentReconnectionCount, this.ReconnectAttempts, this.Enabled));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to close the service.
        /// </summary>
        public bool StopRequested { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether the service is running.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Gets or sets the number of times to retry a connection before stopping.
        /// </summary>
        public int ReconnectAttempts { get; set; }

        /// <summary>
        /// Gets or sets the interval between reconnection attempts.
        /// </summary>
        public int ReconnectInterval
        {
            get
            {
                return this.reconnectInterval;
            }

            set
            {
                this.reconnectInterval = value;
                // The timer is built once; later changes update its interval in place, so a
                // running timer keeps its subscriptions and can still be stopped.
                if (this.theReconnectionTimer == null)
                {
                    this.CreateTimer();
                }
                else
                {
                    this.theReconnectionTimer.Interval = value;
                }
            }
        }

        /// <summary>
        /// Event thrown when the service has had a connection attempt.
        /// </summary>
        public event EventHandler<EventArgs> OnConnect;

        /// <summary>
        /// Event thrown when the Connection Service has started.
        /// </summary>
        public event EventHandler<DiffusionReconnectionEventArgs> Started;

        /// <summary>
        /// Event thrown when the connection service has been stopped.
        /// </summary>
        public event EventHandler<DiffusionReconnectionEventArgs> Stopped;

        /// <summary>
        /// Event thrown when the connection service is attempting to reconnect.
        /// </summary>
        public event EventHandler<DiffusionReconnectionEventArgs> Reconnecting;

        /// <summary>
        /// Event thrown when the connection service has finished making reconnection attempts.
        /// </summary>
        public event EventHandler<DiffusionReconnectionEventArgs> Completed;

        /// <summary>
        /// Event used to indicate the changes to the enabled flag.
        /// </summary>
        public event EventHandler<DiffusionReconnectionEventArgs> EnabledChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffusionConnectionHelper"/> class.
        /// </summary>
        /// <param name="eventHandler">
        /// The event Handler.
        /// </param>
        public DiffusionConnectionHelper(IDiffusionClientEvents eventHandler)
        {
            // Set through the property so the timer exists before Enabled or Start touch it.
            this.ReconnectInterval = 1000;
            // Ten attempts one second apart by default, about ten seconds of retries.
            this.ReconnectAttempts = 10;

            this.theEventHandler = eventHandler;
        }

        /// <summary>
        /// Start the Service.
        /// </summary>
        public void Start()
        {
            // Started fires before the count is reset, so it reports the count left from any
            // earlier run.
            this.Started.Raise(this, new DiffusionReconnectionEventArgs(this.currentReconnectionCount, this.ReconnectAttempts, this.Enabled));

            if (this.Enabled)
            {
                LogService.Info("Starting service.");
                this.currentReconnectionCount = 0;

                this.IsRunning = true;

                this.theReconnectionTimer.Start();
            }
            else
            {
                // When disabled, a single connect is requested at once with no retry loop.
                this.OnConnect.Raise(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stop the service.
        /// </summary>
        /// <param name="notify">
        /// Flag to determine if an event should be raised or not.
        /// </param>
        public void Stop(bool notify = true)
        {
            LogService.Info(null);
            // Clears the flag so a later DoReconnect is not stopped again by a stale request.
            this.StopRequested = false;

            if (notify)
            {
                // Notify false is used after a successful connect so success is not reported as a
                // Stop.
                this.Stopped.Raise(this, new DiffusionReconnectionEventArgs(this.currentReconnectionCount, this.ReconnectAttempts, this.Enabled));
            }

            this.InternalStop();
        }

        /// <summary>
        /// Stop the service without notification - restore default values of variables.
        /// </summary>
        private void InternalStop()
        {
            this.IsRunning = false;
            this.currentReconnectionCount = 0;

            this.theReconnectionTimer.Stop();
        }

        /// <summary>
        /// Create the timer object.
        /// </summary>
        private void CreateTimer()
        {
            this.theReconnectionTimer = new Timer { Interval = this.ReconnectInterval };
            this.theReconnectionTimer.Elapsed += this.TheReconnectionTimerElapsed;
        }

        /// <summary>
        /// Timer callback that will attempt to reconnect after the specified interval.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void TheReconnectionTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Post-increment compares the old count: with ReconnectAttempts 10, ticks 1 to 10
            // request connects and the eleventh raises Completed.
            if (this.currentReconnectionCount++ == this.ReconnectAttempts)
            {
                LogService.Info(string.Format("Finished attempting to reconnect after {0} attempts.", this.ReconnectAttempts));
                this.Completed.Raise(this, new DiffusionReconnectionEventArgs(this.currentReconnectionCount, this.ReconnectAttempts, this.Enabled));
                this.InternalStop();
            }
            else
            {
                // The timer is halted during each attempt; DoReconnect restarts it only when the
                // attempt fails or the server disconnects.
                this.theReconnectionTimer.Stop();
                LogService.Info(string.Format("Reconnection attempt {0}...", this.currentReconnectionCount));
                this.Reconnecting.Raise(this, new DiffusionReconnectionEventArgs(this.currentReconnectionCount, this.ReconnectAttempts, this.Enabled));
                // OnConnect is where the client performs the actual connect; this class never
                // connects by itself.
                this.OnConnect.Raise(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Do a reconnection.
        /// </summary>
        private void DoReconnect()
        {
            if (!this.Enabled)
            {
                return;
            }

            LogService.Info(null);

            // A pending stop request ends the cycle at the next failure or disconnect rather than
            // retrying.
            if (this.StopRequested)
            {
                this.Stop();
                return;
            }

            this.IsRunning = true;

            // Started is raised only for the first failure of a cycle, not on every retry.
            if (this.currentReconnectionCount == 0)
            {
                this.Started.Raise(this, new DiffusionReconnectionEventArgs(this.currentReconnectionCount, this.ReconnectAttempts, this.Enabled));
            }

            this.theReconnectionTimer.Start();
        }

        /// <summary>
        /// Set up the event subscriptions.
        /// </summary>
        private void DoEventSubscriptions()
        {
            LogService.Info(null);

            this.theEventHandler.DiffusionServerConnected += this.OnServerConnectionSuccessful;
            this.theEventHandler.DiffusionServerConnectionAttemptFailed += this.OnServerConnectionFailed;
            this.theEventHandler.DiffusionServerDisconnected += this.OnServerDisconnected;
            this.theEventHandler.CredentialsRejectedReceived += this.OnCredentialsRejectedReceived;
        }

        /// <summary>
        /// Cancel any event subscriptions.
        /// </summary>
        private void DoEventUnsubscriptions()
        {
            LogService.Info(null);

            this.theEventHandler.DiffusionServerConnected -= this.OnServerConnectionSuccessful;
            this.theEventHandler.DiffusionServerConnectionAttemptFailed -= this.OnServerConnectionFailed;
            this.theEventHandler.DiffusionServerDisconnected -= this.OnServerDisconnected;
            this.theEventHandler.CredentialsRejectedReceived -= this.OnCredentialsRejectedReceived;
        }

        /// <summary>
        /// Stop the service if credentials have been rejected.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="messageEventArgs">
        /// The event arguments
        /// </param>
        private void OnCredentialsRejectedReceived(object sender, MessageEventArgs<CredentialsRejectedMessage> messageEventArgs)
        {
            this.Stop();
        }

        /// <summary>
        /// Handle a server disconnected event.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="serverClosedEventArgs">
        /// The event arguments
        /// </param>
        private void OnServerDisconnected(object sender, ServerClosedEventArgs serverClosedEventArgs)
        {
            // A deliberate close by the client must not trigger reconnection.
            if (serverClosedEventArgs.ConnectionState.ServerState != ServerConnectionState.ExplicitlyClosed)
            {
                this.DoReconnect();
            }
        }

        /// <summary>
        /// Handle a connection failed event.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="serverClosedEventArgs">
        /// The event arguments
        /// </param>
        private void OnServerConnectionFailed(object sender, ServerClosedEventArgs serverClosedEventArgs)
        {
            LogService.Info(null);
            // Failures outside a running cycle, such as the initial connect, do not start retries.
            if (this.IsRunning)
            {
               this.DoReconnect();
            }
        }

        /// <summary>
        /// Handle the server connected event.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="messageEventArgs">
        /// The event arguments
        /// </param>
        private void OnServerConnectionSuccessful(object sender, MessageEventArgs<TopicMessageImpl> messageEventArgs)
        {
            LogService.Info(null);

            // A successful connect ends the retry cycle silently; connects outside a cycle are
            // ignored.
            if (this.theReconnectionTimer != null && this.IsRunning)
            {
                LogService.Info(string.Format("Successfully connected after {0} attempts.", this.currentReconnectionCount));
                this.Stop(false);
            }
        }
    }
}
