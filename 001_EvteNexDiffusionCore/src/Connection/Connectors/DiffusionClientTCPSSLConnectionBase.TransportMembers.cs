using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// The transport-specific half of the SSL connector: each SSL transport says which handler
    /// carries its stream, what it registers with and how it reads the server's reply.
    /// </summary>
    internal abstract partial class DiffusionClientTCPSSLConnectionBase
    {
        /// <summary>
        /// Creates <see cref="theConnectionHandler"/> for the given server.
        /// </summary>
        protected abstract void InitialiseConnectionHandler(ServerDetailsImpl serverDetails);

        /// <summary>
        /// Builds the registration sent once the SSL stream is open.
        /// </summary>
        public abstract ByteBuffer CreateSslRegistrationBuffer(string[] data);

        /// <summary>
        /// Checks the server's reply to the registration and acts on it.
        /// </summary>
        public abstract bool VerifyInitialResponse(ByteBuffer responseBuffer);
    }
}
