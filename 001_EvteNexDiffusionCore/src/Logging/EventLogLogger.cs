using System;
using System.Diagnostics;

namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// <para>An extension of <see cref="Logger"/> that routes logging to the EventLog of the current logical machine.</para>
    /// </summary>
    public class EventLogLogger : Logger
    {
        /// <summary>
        /// <para>Instantiates an <see cref="EventLogLogger"/> using a default <see cref="EventLog"/> instance.</para>
        /// </summary>
        public EventLogLogger()
        {
            // The Source is the AppDomain's friendly name. If that source is not yet registered,
            // WriteEntry tries to create it, which needs administrative rights. A failure is
            // caught in DoLog and reported as false.
            EventLog = new EventLog { Source = AppDomain.CurrentDomain.FriendlyName };
        }

        /// <summary>
        /// <para>Instantiates an <see cref="EventLogLogger"/> with the specified <see cref="EventLog"/>.</para>
        /// </summary>
        /// <param name="anEventLog">the <see cref="EventLog"/> instance to associate with this <see cref="EventLogLogger"/>.</param>
        public EventLogLogger(EventLog anEventLog)
        {
            // A null EventLog is not rejected here; WriteEntry then throws and DoLog returns
            // false.
            EventLog = anEventLog;
        }

        /// <summary>
        /// <para>Gets/Sets the associated <see cref="EventLog"/> for instances of this logger.</para>
        /// </summary>
        protected EventLog EventLog { get; set; }

        /// <summary>
        /// <para>This method will log the message contained in the specified <see cref="LogEntry"/> instance to the associated <see cref="EventLog"/>.</para>
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance containing the message to be logged.</param>
        /// <returns><para>true if the message was logged successfully, false otherwise.</para></returns>
        protected internal override bool DoLog(LogEntry aLogEntry)
        {
            // Severities below Warning map to Information, Warning maps to
            // Warning, and every other value maps to Error.
            var entryType = aLogEntry.Severity < LogSeverity.Warning
                                ? EventLogEntryType.Information
                                : aLogEntry.Severity ==
                                  LogSeverity.Warning
                                      ? EventLogEntryType.Warning
                                      : EventLogEntryType.
                                            Error;

            try
            {
                EventLog.WriteEntry(Formatter.AsString(aLogEntry), entryType);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// <para>This method will provide the default <see cref="LogEntryFormatter"/>.</para>
        /// </summary>
        /// <returns>a <see cref="LogEntryFormatter"/>.</returns>
        protected override LogEntryFormatter GetDefaultFormatter()
        {
            // The event log records its own time and entry type, so only the message is written.
            return new LogEntryMessageOnlyFormatter();
        }
    }
}
