namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// The base class for all loggers. An entry whose severity is below <see cref="SeverityThreshold"/> is not written.
    /// </summary>
    public abstract class Logger
    {
        private LogEntryFormatter formatter;
        private LogSeverity severityThreshold = LogSeverity.Debug;

        /// <summary>
        /// <para>Gets/Sets the lowest severity this logger writes. The default, Debug, lets every entry through.</para>
        /// </summary>
        public LogSeverity SeverityThreshold
        {
            get { return severityThreshold; }
            set { severityThreshold = value; }
        }

        /// <summary>
        /// <para>Gets/Sets the formatter used to turn a <see cref="LogEntry"/> into text.</para>
        /// <para>Until one is set (or after null is set) the one from <see cref="GetDefaultFormatter"/> is used.</para>
        /// </summary>
        public LogEntryFormatter Formatter
        {
            get { return formatter ?? (formatter = GetDefaultFormatter()); }
            set { formatter = value; }
        }

        /// <summary>
        /// <para>Logs the specified <see cref="LogEntry"/> if its severity is not below <see cref="SeverityThreshold"/>.</para>
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance containing the message to be logged.</param>
        /// <returns><para>true if the entry was logged, false if it was below the threshold or could not be logged.</para></returns>
        public bool Log(LogEntry aLogEntry)
        {
            // Exceptions from DoLog are not caught here; LogService catches them.
            return aLogEntry.Severity >= SeverityThreshold && DoLog(aLogEntry);
        }

        /// <summary>
        /// <para>Writes the specified <see cref="LogEntry"/>, formatted by <see cref="Formatter"/>, through <see cref="WriteToLog"/>.</para>
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance containing the message to be logged.</param>
        /// <returns><para>true if the message was logged successfully, false otherwise.</para></returns>
        protected internal virtual bool DoLog(LogEntry aLogEntry)
        {
            return WriteToLog(Formatter.AsString(aLogEntry));
        }

        /// <summary>
        /// <para>Writes the specified string to the underlying logging medium. The base logger has none, so it writes nothing.</para>
        /// </summary>
        /// <param name="s">the string to write to the log.</param>
        /// <returns>True if the line was logged successfully, false otherwise.</returns>
        protected virtual bool WriteToLog(string s)
        {
            return false;
        }

        /// <summary>
        /// <para>This method will provide the default <see cref="LogEntryFormatter"/>.</para>
        /// </summary>
        /// <returns>a <see cref="LogEntryStandardFormatter"/>.</returns>
        protected virtual LogEntryFormatter GetDefaultFormatter()
        {
            return new LogEntryStandardFormatter();
        }
    }
}
