using System.IO;

namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// <para>Reads log lines from the input stream of a socket and logs each one through <see cref="LogService"/>.</para>
    /// 
    /// <para>Before each read the <see cref="ILogSocketReaderReceiver"/> is asked whether the reader may go on; when the stream ends
    /// or fails, the receiver is told that the listener has closed.</para>
    /// </summary>
    public class LogSocketReader
    {
        private readonly TextReader reader;
        private readonly ILogSocketReaderReceiver receiver;

        /// <summary>
        /// <para>Instantiates a <see cref="LogSocketReader"/> for the specified stream. Nothing is read until <see cref="ReadData"/> is called.</para>
        /// </summary>
        /// <param name="aStream">the input stream of the socket, e.g. a NetworkStream.</param>
        /// <param name="aReceiver">the receiver that is asked before each read and told when the stream closes.</param>
        public LogSocketReader(Stream aStream, ILogSocketReaderReceiver aReceiver)
        {
            reader = new StreamReader(aStream);
            receiver = aReceiver;
        }

        /// <summary>
        /// <para>Reads and logs lines, on the calling thread, for as long as the receiver's ReaderReady returns true.</para>
        /// 
        /// <para>When ReaderReady returns false the reader pauses; a later call to this method resumes it.</para>
        /// </summary>
        public void ReadData()
        {
            while (receiver.ReaderReady(this))
            {
                string line;
                try
                {
                    line = reader.ReadLine();
                }
                catch (IOException)
                {
                    // A reset or closed socket ends the stream like a normal close.
                    line = null;
                }

                if (line == null)
                {
                    receiver.ListenerClosed();
                    return;
                }

                LogService.Info(line);
            }
        }
    }
}
