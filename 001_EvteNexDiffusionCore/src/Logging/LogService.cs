using System;

namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// <para>The entry point for logging. Each call hands an entry of its severity to the loggers added with <see cref="AddLogger"/>;
    /// with none added, nothing is written.</para>
    /// 
    /// <para>A message may be a string, an Exception (logged with its ToString), null or left out (an empty message).
    /// No method throws, since exception constructors call them.</para>
    /// </summary>
    public static class LogService
    {
        /// <summary>
        /// Every access is made under a lock on this instance, so adding or removing a logger never breaks an entry
        /// being delivered, and loggers are not entered by two threads at once.
        /// </summary>
        private static readonly CompositeLogger loggers = new CompositeLogger();

        /// <summary>
        /// <para>Adds a logger that will receive every entry logged from now on.</para>
        /// </summary>
        /// <param name="aName">the unique name by which the logger will be known; an existing name throws ArgumentException.</param>
        /// <param name="aLogger">the logger to add.</param>
        public static void AddLogger(string aName, Logger aLogger)
        {
            lock (loggers) loggers.AddLogger(aName, aLogger);
        }

        /// <summary>
        /// <para>Removes the logger added with the specified name; an unknown name does nothing.</para>
        /// </summary>
        /// <param name="aName">the name the logger was added with.</param>
        public static void RemoveLogger(string aName)
        {
            lock (loggers) loggers.RemoveLogger(aName);
        }

        /// <summary>
        /// <para>Logs the specified message with severity <see cref="LogSeverity.Info"/>.</para>
        /// </summary>
        /// <param name="aMessage">the message: a string, an Exception or null.</param>
        public static void Info(object aMessage = null) { Log(LogSeverity.Info, aMessage); }

        /// <summary>
        /// <para>Logs the specified message with severity <see cref="LogSeverity.Warning"/>.</para>
        /// </summary>
        /// <param name="aMessage">the message: a string, an Exception or null.</param>
        public static void Warning(object aMessage = null) { Log(LogSeverity.Warning, aMessage); }

        /// <summary>
        /// <para>Logs the specified message with severity <see cref="LogSeverity.Error"/>.</para>
        /// </summary>
        /// <param name="aMessage">the message: a string, an Exception or null.</param>
        public static void Error(object aMessage = null) { Log(LogSeverity.Error, aMessage); }

        /// <summary>
        /// <para>Logs the specified message with severity <see cref="LogSeverity.Critical"/>.</para>
        /// </summary>
        /// <param name="aMessage">the message: a string, an Exception or null.</param>
        public static void Critical(object aMessage = null) { Log(LogSeverity.Critical, aMessage); }

        /// <summary>
        /// <para>Logs the specified message with severity <see cref="LogSeverity.Fatal"/>.</para>
        /// </summary>
        /// <param name="aMessage">the message: a string, an Exception or null.</param>
        public static void Fatal(object aMessage = null) { Log(LogSeverity.Fatal, aMessage); }

        private static void Log(LogSeverity aSeverity, object aMessage)
        {
            try
            {
                // Convert.ToString gives "" for null and the full ToString (type, message, stack trace) for an Exception.
                var entry = new LogEntry(aSeverity, Convert.ToString(aMessage));
                lock (loggers) loggers.Log(entry);
            }
            catch
            {
                // A failing logger must not disturb the caller.
            }
        }
    }
}
