using System.Diagnostics;

namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// A <see cref="Logger"/> implementation which will log to the Debug log.
    /// </summary>
    public class DebugLogger : Logger
    {
        /// <summary>
        /// <para>This method will log the message contained in the specified <see cref="LogEntry"/> instance to the System's standard Debug log.</para>
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance containing the message to be logged.</param>
        /// <returns><para>true if the message was logged successfully, false otherwise.</para></returns>
        protected internal override bool DoLog(LogEntry aLogEntry)
        {
            try
            {
                // Debug.WriteLine is compiled in only when this assembly is built with DEBUG defined;
                // other builds write nothing here and still return true.
                Debug.WriteLine(Formatter.AsString(aLogEntry));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
