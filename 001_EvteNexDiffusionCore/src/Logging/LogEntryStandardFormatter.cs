namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// <para>A standard <see cref="LogEntry"/> formatter.</para>
    /// </summary>
    public class LogEntryStandardFormatter : LogEntryFormatter
    {
        /// <summary>
        /// Formats the specified <see cref="LogEntry"/> instance as a string.
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance which is to be formatted.</param>
        /// <returns>a string representation of the specified <see cref="LogEntry"/>.</returns>
        protected internal override string AsString(LogEntry aLogEntry)
        {
            var toReturn = "";
            // A null Application or Category drops its bracketed section.
            if (aLogEntry.Application != null)
            {
                toReturn = "[" + aLogEntry.Application + "] -- ";
            }

            if (aLogEntry.Category != null)
            {
                try
                {
                    toReturn = toReturn + "{" + aLogEntry.Category + "} --";
                }
                catch
                {
                }
            }

            // Example: Application "App", Category "Net" and message "up" give "[App] -- {Net}
            // --<severity> -- date -- up". There is no space after the category's "--".
            return toReturn + "<" + aLogEntry.SeverityString + "> -- " + DateString(aLogEntry) + " -- " + aLogEntry.Message;
        }
    }
}
