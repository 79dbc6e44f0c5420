namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// Defines the possible severity levels of a log entry.
    /// </summary>
    public enum LogSeverity
    {
        /// <summary>
        /// The log entry marks a critical error.
        /// </summary>
        Critical = 6,

        /// <summary>
        /// The log entry contains debug information.
        /// </summary>
        Debug = 1,

        /// <summary>
        /// The log entry marks an error.
        /// </summary>
        Error = 5,

        /// <summary>
        /// The log entry marks a fatal error.
        /// </summary>
        Fatal = 7,

        /// <summary>
        /// The log entry contains informational messages.
        /// </summary>
        Info = 2,

        /// <summary>
        /// The log entry contains states.
        /// </summary>
        Status = 3,

        /// <summary>
        /// The log entry marks a warning.
        /// </summary>
        Warning = 4,
    }
}
