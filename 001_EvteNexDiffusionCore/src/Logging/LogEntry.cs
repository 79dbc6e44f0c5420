using System;

namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// A single message to be logged, with its severity and the time it was made.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// <para>Instantiates a <see cref="LogEntry"/> dated now.</para>
        /// </summary>
        /// <param name="aSeverity">the severity of the entry.</param>
        /// <param name="aMessage">the message of the entry.</param>
        public LogEntry(LogSeverity aSeverity, string aMessage)
        {
            Severity = aSeverity;
            Message = aMessage;
            Date = DateTime.Now;
        }

        /// <summary>
        /// <para>Gets/Sets the name of the application that made the entry; null leaves it out of the formatted entry.</para>
        /// </summary>
        public string Application { get; set; }

        /// <summary>
        /// <para>Gets/Sets the category of the entry; null leaves it out of the formatted entry.</para>
        /// </summary>
        public object Category { get; set; }

        /// <summary>
        /// <para>Gets/Sets the local time the entry was made.</para>
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// <para>Gets/Sets the message of the entry.</para>
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// <para>Gets/Sets the severity of the entry.</para>
        /// </summary>
        public LogSeverity Severity { get; set; }

        /// <summary>
        /// <para>Gets the severity in upper case, e.g. "WARNING".</para>
        /// </summary>
        public string SeverityString { get { return Severity.ToString().ToUpperInvariant(); } }
    }
}
