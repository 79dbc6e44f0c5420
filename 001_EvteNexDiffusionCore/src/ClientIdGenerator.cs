using System;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// Makes identifiers that a client sends to a host to name one connection attempt, such as the
    /// key of a WebSocket upgrade request.
    /// </summary>
    public static class ClientIdGenerator
    {
        private static readonly Random theRandom = new Random();

        /// <summary>
        /// Sixteen hex digits: eight from the host name and eight at random, so ids differ between
        /// attempts as well as between hosts.
        /// </summary>
        public static string GenerateClientId(string host)
        {
            int random;
            lock (theRandom)
            {
                random = theRandom.Next();
            }
            return string.Format("{0:X8}{1:X8}", (host ?? string.Empty).GetHashCode(), random);
        }
    }
}
