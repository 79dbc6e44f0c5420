using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Compression
{
    /// <summary>
    ///   A Diffusion specific wrapper of Java inflater. This is because the .Net inflater works on a byte[]
    ///   and Java works on ByteBuffer - this manages the data transfer.
    /// </summary>
    internal class DiffusionInflater
    {
        private readonly byte[] theOutputBuffer = new byte[APIProperties.GetMaximumMessageSize()];
        private readonly Inflater theInflater = new Inflater();

        public void Inflate(ByteBuffer inputBuffer, ByteBuffer outputBuffer)
        {
            // Takes everything from the current position to the limit, which leaves the input
            // buffer with nothing remaining.
            var inputData = new byte[inputBuffer.Remaining];
            inputBuffer.Get(inputData);
            theInflater.SetInput(inputData);
            // The decompressed size is bounded by the maximum message size, because only one Read
            // fills the buffer, so output beyond that length is not copied.
            var noOfOutputBytes = (int)theInflater.Inflate(theOutputBuffer);
            outputBuffer.Put(theOutputBuffer, 0, noOfOutputBytes, true);
        }
    }
}
