using System;

namespace EvteNex.DiffusionCore.Buffering
{
    /// <summary>
    /// Thrown when a buffer is read past its limit: the bytes asked for have not arrived.
    /// </summary>
    public class BufferUnderflowException : Exception
    {
        public BufferUnderflowException(string message) : base(message)
        {
        }
    }
}
