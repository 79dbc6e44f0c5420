/*
 * Pairs an SslStream with a receive buffer whose size is set from
 * APIProperties.SSLReceiveBufferSize when it is constructed, so the two can be passed around
 * together.
 */
using System.Net.Security;
using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Connection.Connectors.SSLHelpers
{
    internal class SslClientState
    {
        public SslStream Stream { get; set; }

        public byte[] Buffer { get; set; }

        public SslClientState(SslStream stream)
        {
            Buffer = new byte[APIProperties.SSLReceiveBufferSize];
            Stream = stream;
        }
    }
}
