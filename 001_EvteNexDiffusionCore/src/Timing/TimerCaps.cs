/*
 * Minimum and maximum period, kept in declared field order for native marshaling.
 */
using System.Runtime.InteropServices;

namespace EvteNex.DiffusionCore.Timing
{
    [StructLayout(LayoutKind.Sequential)]
    public struct TimerCaps
    {
        public int periodMin;
        public int periodMax;
    }
}
