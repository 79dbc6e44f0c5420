/*
 * Numbered from 1, so default(IpServerType), which is 0, matches no member.
 */
namespace EvteNex.DiffusionCore.IPLocation
{
    public enum IpServerType
    {
        GeoBytes = 1,
        Cdyne = 2
    }
}
