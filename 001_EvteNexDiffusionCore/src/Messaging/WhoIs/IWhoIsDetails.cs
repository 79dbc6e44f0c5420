using System.Globalization;

namespace EvteNex.DiffusionCore.Messaging.WhoIs
{
    /// <summary>
    /// Lookup details for a client address.
    /// </summary>
    public interface IWhoIsDetails
    {
        /// <summary>
        /// Returns the IP address compiled from Wmic call
        /// </summary>
        string Address { get; }

        /// <summary>
        /// Host and resolved names are settable, so they can be filled in after lookup.
        /// </summary>
        string HostName { get; set; }

        string ResolvedName { get; set; }

        CultureInfo Locale { get; set; }

        IWhoIsData WhoIsData { get; set; }

        /// <summary>
        /// Creates whois data, either empty or from an ordered map.
        /// </summary>
        IWhoIsData CreateWhoIsData();

        IWhoIsData CreateWhoIsData(Wintellect.PowerCollections.OrderedDictionary<string, string> map);

        /// <summary>
        /// Gets whether the <code>subject</code> IP address is a loopback address.
        /// <p>
        /// This is done by comparing the IP with a string of "127.0.0.1" or "0:0:0:0:0:0:0:1"
        /// </p>
        /// </summary>
        /// <returns>true if it's a loopback IP address and false otherwise</returns>
        bool IsLoopback { get; }

        /// <summary>
        /// Separate from IsLoopback, which checks only the loopback strings.
        /// </summary>
        bool IsLocal { get; }
    }
}
