namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// Defines the possible logging types that are supported.
    /// </summary>
    public enum LoggerType
    {
        /// <summary>
        /// No logging is performed.
        /// </summary>
        None,

        /// <summary>
        /// Writes to a log file.
        /// </summary>
        File,

        /// <summary>
        /// Writes to stdout/stderr.
        /// </summary>
        Console,

        /// <summary>
        /// Writes to an open trace file.
        /// </summary>
        Trace,
    }
}
