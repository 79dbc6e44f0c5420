namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// Defines the behaviour for a class which can receive notifications regarding a <see cref="LogSocketReader"/> .
    /// </summary>
    public interface ILogSocketReaderReceiver
    {
        /// <summary>
        /// Indicates the listener has closed and is no longer running.
        /// </summary>
        void ListenerClosed();

        /// <summary>
        /// The <paramref name="aLogSocketReader"/> is ready to read from.
        /// </summary>
        /// <param name="aLogSocketReader">The LogSocketReader that is ready to read from.</param>
        /// <returns>If returns <code>false</code>, the LogSocketReader must not attempt to read any data from its input stream. 
        /// This pauses the log reader from reading anything and it remains paused until the listener call ReadData on the socket.
        /// If <code>true</code> is returned then the LogSocketReader can attempt to proceed and read data.</returns>
        bool ReaderReady(LogSocketReader aLogSocketReader);
    }
}
