/*
 * Raises EventHandler delegates either inline on the calling thread or asynchronously with one
 * BeginInvoke per subscriber. EndAsyncEvent collects each result and logs, instead of rethrowing,
 * any exception a subscriber throws.
 */
using System;
using System.Runtime.Remoting.Messaging;

using EvteNex.DiffusionCore.Logging;

namespace EvteNex.DiffusionCore.ExtensionMethods
{
    public static class Events
    {
        public static void Raise<T>(this EventHandler<T> handler, Object sender, T args)
            where T : EventArgs
        {
            if (handler != null)
                handler(sender, args);
        }

        public static void RaiseAsync<T>(this EventHandler<T> handler, Object sender, T args)
            where T : EventArgs
        {
            if (handler == null)
                return;

            // Invoking each entry separately lets subscribers run independently, so one throwing
            // handler does not stop the others.
            foreach (EventHandler<T> callback in handler.GetInvocationList())
                callback.BeginInvoke(sender, args, EndAsyncEvent<T>, null);
        }

        private static void EndAsyncEvent<T>(IAsyncResult iar) where T : EventArgs
        {
            var ar = (AsyncResult)iar;
            var handler = (EventHandler<T>)ar.AsyncDelegate;

            try
            {
                handler.EndInvoke(iar);
            }
            catch
            {
                LogService.Error("An event listener went kaboom!");
            }
        }
    }
}
