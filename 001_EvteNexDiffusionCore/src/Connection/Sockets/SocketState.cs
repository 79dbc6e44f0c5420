/*
 * Pairs a socket with a send flag and an optional System.Timers.Timer that is created lazily, on
 * the first StartTimer or the first handler added to TimerElapsed, and discarded by StopTimer. The
 * methods marked Synchronized lock on the instance, so starting, stopping and creating the timer
 * do not interleave. Handlers belong to the current timer instance. After StopTimer, a later
 * StartTimer runs a fresh timer with no handlers until they are added again.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Timers;

namespace EvteNex.DiffusionCore.Connection.Sockets
{
    internal class SocketState : IDisposable
    {
        private Timer theTimer;

        /// The interval to wait (in milliseconds) for using the timer.
        private readonly double theInterval;

        public Socket Socket
        {
            get; private set;
        }

        public bool Send
        {
            get; private set;
        }

        public bool TimerActive
        {
            get
            {
                return theTimer != null;
            }
        }

        /// <summary>
        /// timeoutInterval is applied only when the timer is created. At that point
        /// System.Timers.Timer rejects a value of zero or below with an ArgumentException.
        /// </summary>
        public SocketState(Socket socket, double timeoutInterval, bool send = true)
        {
            Socket = socket;
            theInterval = timeoutInterval;
            Send = send;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartTimer()
        {
            InitialiseTimer();

            theTimer.Start();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopTimer()
        {
            if (theTimer != null)
            {
                theTimer.Stop();
                theTimer.Dispose();
                theTimer = null;
            }
        }

        public event ElapsedEventHandler TimerElapsed
        {
            add
            {
                InitialiseTimer();

                theTimer.Elapsed += value;
            }
            // After StopTimer there is no timer, and so no handler left to remove.
            remove
            {
                if (theTimer != null)
                {
                    theTimer.Elapsed -= value;
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void InitialiseTimer()
        {
            if (theTimer == null)
            {
                theTimer = new Timer { Interval = theInterval };
            }
        }

        #region IDisposable

        public void Dispose()
        {
            if (theTimer != null)
            {
                theTimer.Dispose();
            }
        }


        #endregion

    }
}
