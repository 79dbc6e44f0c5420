namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// A logger that aggregates a collection of other logger instances and routes logging messages to the loggers in the collection.
    /// </summary>
    public class CompositeLogger : Logger
    {
        /// <summary>
        /// Keyed by logger name; the indexer returns null for an unknown name. Hashtable
        /// enumeration order is unspecified, so child loggers receive an entry in no fixed order.
        /// </summary>
        private System.Collections.IDictionary loggers = new System.Collections.Hashtable();

        /// <summary>
        /// <para>Gets the logger with the specified name from the loggers collection.</para>
        /// 
        /// <para>This property is a convenience property for the <see cref="Loggers"/> property.</para>
        /// </summary>
        /// <param name="aName">the name of the <see cref="Logger"/> in the <see cref="Loggers"/> collection.</param>
        /// <returns>the <see cref="Logger"/> that is associated to the specified name from the <see cref="Loggers"/> collection.</returns>
        public Logger this[string aName] { get { return (Logger)Loggers[aName]; } }

        /// <summary>
        /// <para>Gets/Sets the collection of loggers</para>
        /// </summary>
        protected System.Collections.IDictionary Loggers { get { return loggers; } set { loggers = value; } }

        /// <summary>
        /// <para>Adds a logger to the collection of loggers belonging to this instance.</para>
        /// 
        /// <para>The logger will be associated to the unique name specified in the aName parameter.</para>
        /// </summary>
        /// <param name="aName">the unique name by which the logger will be known in the collection of loggers belonging to this instance.</param>
        /// <param name="aLogger">the logger that will be added to the collection of loggers belonging to this instance.</param>
        public void AddLogger(string aName, Logger aLogger)
        {
            // Hashtable.Add throws ArgumentException when the name is already present and
            // ArgumentNullException for a null name. To replace a logger, call RemoveLogger first.
            Loggers.Add(aName, aLogger);
        }

        /// <summary>
        /// <para>This method will log the message contained in the specified <see cref="LogEntry"/> instance to all <see cref="Logger"/> instances in the <see cref="Loggers"/> collection.</para>
        /// </summary>
        /// <param name="aLogEntry">the <see cref="LogEntry"/> instance containing the message to be logged.</param>
        /// <returns>
        /// <para>this method will return true.</para>
        /// </returns>
        protected internal override bool DoLog(LogEntry aLogEntry)
        {
            // Adding or removing a logger while this loop runs makes the enumerator throw
            // InvalidOperationException.
            foreach (Logger logger in Loggers.Values)
            {
                // An exception from one child stops delivery to the children after it. Adding a
                // composite to itself recurses without end.
                logger.Log(aLogEntry);
            }


            // Returns true whatever the children report.
            return true;
        }

        /// <summary>
        /// <para>This method will remove the logger in the <see cref="Loggers"/> collection associated to the specified name in the aName parameter.</para>
        /// </summary>
        /// <param name="aName">the name associated to the logger to be removed from the collection.</param>
        public void RemoveLogger(string aName)
        {
            // Removing an unknown name does nothing.
            Loggers.Remove(aName);
        }
    }
}
