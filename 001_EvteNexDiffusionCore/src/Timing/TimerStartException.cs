/*
 * Derives from ApplicationException and passes its single message argument straight to the base
 * constructor.
 */
using System;

namespace EvteNex.DiffusionCore.Timing
{
    public class TimerStartException : ApplicationException
    {
        public TimerStartException(string message)
            : base(message)
        {

        }
    }
}
