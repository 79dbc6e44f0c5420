/*
 * Concrete whois details in which Locale and WhoIsData are plain stored properties. Both
 * CreateWhoIsData overloads return a new WhoIsDataImpl, and the parameterless one uses an empty
 * detail map.
 */
using System.Globalization;
using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.Messaging.WhoIs
{
    public class ResolvedWhoIsDetails : BaseWhoIsDetails
    {
        public ResolvedWhoIsDetails(string address) : base(address)
        {
        }

        public override CultureInfo Locale { get; set; }

        public override IWhoIsData CreateWhoIsData()
        {
            return new WhoIsDataImpl(null);
        }

        public override IWhoIsData CreateWhoIsData(OrderedDictionary<string, string> map)
        {
            return new WhoIsDataImpl(map);
        }

        public override IWhoIsData WhoIsData { get; set; }
    }
}
