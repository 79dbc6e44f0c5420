/*
 * Two timer modes, OneShot and Periodic, with values zero and one.
 */
namespace EvteNex.DiffusionCore.Timing
{
    public enum TimerMode
    {
        OneShot,
        Periodic
    }
}
