namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// <para>A <see cref="LogEntry"/> formatter that gives the message alone.</para>
    /// </summary>
    public class LogEntryMessageOnlyFormatter : LogEntryFormatter
    {
        /// <summary>
        /// Formats the specified <see cref="LogEntry"/> instance as a string.
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance which is to be formatted.</param>
        /// <returns>the message of the specified <see cref="LogEntry"/>.</returns>
        protected internal override string AsString(LogEntry aLogEntry)
        {
            return aLogEntry.Message;
        }
    }
}
