namespace EvteNex.DiffusionCore.Buffering.Service
{
    /// <summary>
    /// Marks what may rewrite a message's fixed headers while the message is read from a buffer,
    /// such as a connection's topic alias map; the message classes cast it to the kind they know.
    /// </summary>
    public interface IMessageHeaderTransformer
    {
    }
}
