#region Usings

using System.Diagnostics;

#endregion

namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// Logger that writes formatted entries to System.Diagnostics trace output, using the entry
    /// category as the trace category.
    /// </summary>
    public class TraceLogger : Logger
    {
#region Logger Members

        /// <summary>
        /// This operation actually logs entry into the log
        /// </summary>
        /// <param name="aLogEntry">The <see cref="LogEntry"/> to log</param>
        /// <returns>Boolean indicating whether we logged the log entry</returns>
        protected internal override bool DoLog(LogEntry aLogEntry)
        {
            // Any failure from the formatter or a trace listener is swallowed and reported as
            // false rather than thrown.
            try
            {
                Trace.WriteLine(Formatter.AsString(aLogEntry),
                    aLogEntry.Category != null ? aLogEntry.Category.ToString() : null);
                return true;
            }
            catch
            {
                return false;
            }
        }

#endregion
    }
}
