using EvteNex.DiffusionCore.ExtensionMethods;

namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// Puts the severity first and takes the date from Utils with milliseconds, so FormatString has
    /// no effect in this formatter.
    /// </summary>
    internal class CustomLogEntryFormatter : LogEntryStandardFormatter
    {
        /// <summary>
        /// Formats the specified <see cref="LogEntry"/> instance as a string.
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance which is to be formatted.</param>
        /// <returns>a string representation of the specified <see cref="LogEntry"/>.</returns>
        protected internal override string AsString(LogEntry aLogEntry)
        {
            var toReturn = "";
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

            // The opening "<" comes from this format. The closing ">" is appended to the severity
            // before padding, so it is part of the padded text.
            const string messageFormat = "<{0} {1} {2} -- {3}";
            return string.Format(messageFormat,
                                 (aLogEntry.SeverityString + ">").PadLeft(" ", 10),
                                 toReturn,
                                 DateStringWithMilliseconds(aLogEntry),
                                 aLogEntry.Message);
        }

        private string DateStringWithMilliseconds(LogEntry aLogEntry)
        {
            return Utils.GetLongDateTimeWithMilliseconds(aLogEntry.Date);
        }
    }
}
