using System.Globalization;
using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.Messaging.WhoIs
{
    /// <summary>
    /// The base implementation of the <c>IWhoIsDetails</c>.
    /// </summary>
    public abstract class BaseWhoIsDetails : IWhoIsDetails
    {
        /// <summary>
        /// Address is fixed at construction. Host and resolved names may be set later.
        /// </summary>
        private readonly string theAddress;
        /// <summary>
        /// The host name of the address
        /// </summary>
        private string theHostName;
        /// <summary>
        /// The resolved name, filled in at a later point.
        /// </summary>
        private string theResolvedName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="address">The source of this request</param>
        protected BaseWhoIsDetails(string address)
        {
            theAddress = address;
        }

        public virtual string Address
        {
            get { return theAddress; }
        }

        public virtual string HostName
        {
            // ResolvedName falls back to HostName, which falls back to Address. Setting either one
            // back to null restores the fallback.
            get { return theHostName ?? theAddress; }
            set { theHostName = value; }
        }

        public virtual string ResolvedName
        {
            get { return theResolvedName ?? HostName; }
            set { theResolvedName = value; }
        }

        public abstract CultureInfo Locale { get; set; }

        public abstract IWhoIsData WhoIsData { get; set; }

        public abstract IWhoIsData CreateWhoIsData();

        public abstract IWhoIsData CreateWhoIsData(OrderedDictionary<string, string> map);

        /// <summary>
        /// Both are false unless a subclass overrides them.
        /// </summary>
        public virtual bool IsLoopback
        {
            get { return false; }
        }

        public virtual bool IsLocal
        {
            get { return false; }
        }
    }
}
