namespace EvteNex.DiffusionCore.Connection.Sockets
{
    using System;
    using System.Net.Sockets;

    using EvteNex.DiffusionCore.Logging;

    /// <summary>
    /// Static class containing extended methods used to invoke socket callbacks
    /// </summary>
    internal static class AsyncSocketMethodHelpers
    {
        /// <summary>
        /// Invokes an async method on the given socket, correctly attaches the callback and arguments and invokes
        /// the callback if the method completes synchronously
        /// </summary>
        /// <param name="socket">The socket to invoke the async method on</param>
        /// <param name="method">The async method</param>
        /// <param name="callback">The callback to invoke on the completion event</param>
        /// <param name="args">Args clase to use</param>
        public static void InvokeAsyncMethod(this Socket socket, SocketAsyncMethod method, EventHandler<SocketAsyncEventArgs> callback, SocketAsyncEventArgs args)
        {
            // if we passed in args, then remove the Completed handler, if already there, and add it again
            if (args != null)
            {
                // Removing before adding keeps the handler attached once when the same args object
                // is reused.
                args.Completed -= callback;
                args.Completed += callback;
            }

            try
            {
                // if the method completed synchronously, then invoke the completion handler
                if (!method.Invoke(args))
                {
                    callback(socket, args);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the callback may never run when the call
                // throws.
                LogService.Critical(e.Message);
            }
        }

        /// <summary>
        /// Invoke the connect method on the socket, with the given timeout.
        /// </summary>
        /// <param name="socket">The socket to use</param>
        /// <param name="callback">The callback</param>
        /// <param name="args">The associated arguments</param>
        public static void InvokeTimedAsyncConnect(this Socket socket, EventHandler<SocketAsyncEventArgs> callback, SocketAsyncEventArgs args)
        {
            // Returns silently if the socket or callback is not valid; args is not checked here
            // and is dereferenced below.
            if (!Utils.AreAllObjectsValid(socket, callback))
            {
                return;
            }

            try
            {
                var state = args.UserToken as SocketState;
                args.Completed -= callback;
                args.Completed += callback;

                if (state != null)
                {
                    // On timeout the callback gets the same args with SocketError set to TimedOut;
                    // a real completion may still arrive later and call the callback again.
                    state.TimerElapsed += (s, a) =>
                    {
                        LogService.Info("Timer elapsed.");
                        state.StopTimer();
                        args.SocketError = SocketError.TimedOut;
                        callback(socket, args);
                    };
                    // The timer starts before ConnectAsync so its time includes any synchronous
                    // work in the connect call.
                    state.StartTimer();
                }

                try
                {
                    // False means the connect finished synchronously and Completed will not fire.
                    if (!socket.ConnectAsync(args))
                    {
                        callback(socket, args);
                    }
                }
                catch (Exception e)
                {
                    // Errors thrown by ConnectAsync are logged only; the timeout timer keeps
                    // running and still reports TimedOut.
                    LogService.Error(e.Message);
                }
            }
            catch (Exception e)
            {
                LogService.Critical(e.Message);
            }
        }
    }
}
