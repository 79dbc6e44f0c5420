namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// The base class for all <see cref="LogEntry"/> formatters.
    /// </summary>
    public abstract class LogEntryFormatter
    {
        private string formatString = "";

        /// <summary>
        /// <para>Gets/Sets the format string used to format the date of a <see cref="LogEntry"/>.</para>
        /// </summary>
        public string FormatString { get { return formatString; } set { formatString = value; } }

        /// <summary>
        /// <para>Formats the date of the specified <see cref="LogEntry"/>.</para>
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> that is to be formatted with the date format.</param>
        /// <returns>the formatted date string.</returns>
        protected string DateString(LogEntry aLogEntry)
        {
            // Uses the current culture. FormatString is not checked when it is set, so an invalid
            // pattern throws FormatException here, on every log call. Subclasses may ignore
            // FormatString entirely.
            return aLogEntry.Date.ToString(FormatString);
        }

        /// <summary>
        /// <para>Formats a <see cref="LogEntry"/> as a string.</para>
        /// 
        /// <para>This abstract method must be implemented by all inheriting classes.</para>
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance to format.</param>
        /// <returns>the formatted string for the specified <see cref="LogEntry"/> instance.</returns>
        protected internal abstract string AsString(LogEntry aLogEntry);
    }
}
