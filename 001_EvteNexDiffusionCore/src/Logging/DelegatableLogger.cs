namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// A logger class which allows a delegate to be specified to offload functionality that would
    /// normally be in the DoLog or WriteToLog method within the logger itself
    /// </summary>
    public class DelegatableLogger : Logger
    {
        /// <summary>
        /// Each constructor sets only one of the two delegates. The other stays null, so its method
        /// falls back to the base Logger behaviour. Both are readonly and fixed after construction.
        /// </summary>
        private readonly DoLogDelegate doLog;
        private readonly WriteToLogDelegate writeToLog;

        /// <summary>
        /// Constructor called with a delegate for DoLog
        /// </summary>
        /// <param name="aDoLogDelegate">The DoLog delegate</param>
        public DelegatableLogger(DoLogDelegate aDoLogDelegate)
        {
            // A null delegate is accepted here and gives plain base behaviour. An untyped null
            // literal does not compile, since both constructors accept it.
            doLog = aDoLogDelegate;
        }

        /// <summary>
        /// Constructor called with a delegate for WriteToLog
        /// </summary>
        /// <param name="aWriteToLogDelegate">The WriteToLog delegate</param>
        public DelegatableLogger(WriteToLogDelegate aWriteToLogDelegate)
        {
            writeToLog = aWriteToLogDelegate;
        }

        /// <summary>
        /// The DoLogDelegate delegate type
        /// </summary>
        /// <param name="aLogEntry">a <see cref="LogEntry" /></param>
        /// <returns><b>true</b> if successful, <b>false</b> otherwise</returns>
        public delegate bool DoLogDelegate(LogEntry aLogEntry);

        /// <summary>
        /// The WriteToLogDelegate delegate type
        /// </summary>
        /// <param name="aString">The string to write to the log</param>
        /// <returns><b>true</b> if successful, <b>false</b> otherwise</returns>
        public delegate bool WriteToLogDelegate(string aString);

        /// <summary>
        /// <para>This method will attempt to write the message in the specified <see cref="LogEntry"/> instance to the underlying logging medium.</para>
        /// 
        /// <para>If the DoLog delegate has not been defined, call the base DoLog method
        /// else call the DoLog delegate passing the specified <see cref="LogEntry"/> instance
        /// to the delegate.</para>
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance containing the message to be logged.</param>
        /// <returns><para>true if the message was logged successfully, false otherwise.</para></returns>
        protected internal override bool DoLog(LogEntry aLogEntry)
        {
            // A DoLog delegate, when set, replaces the base method entirely, and its return value
            // is passed back unchanged.
            return doLog == null ? base.DoLog(aLogEntry) : doLog(aLogEntry);
        }

        /// <summary>
        /// Writes the specified string to the underlying logging medium
        /// </summary>
        /// <param name="s">The string to write to the log</param>
        /// <returns>True if the line was logged successfully, false otherwise.</returns>
        protected override bool WriteToLog(string s)
        {
            return writeToLog == null ? base.WriteToLog(s) : writeToLog(s);
        }
    }
}
