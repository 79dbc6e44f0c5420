namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// <para>Reads log lines from the input stream of a socket; named by <see cref="ILogSocketReaderReceiver"/>.</para>
    /// </summary>
    public class LogSocketReader
    {
    }
}
