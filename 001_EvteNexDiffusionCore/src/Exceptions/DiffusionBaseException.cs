using System;

using EvteNex.DiffusionCore.Logging;

namespace EvteNex.DiffusionCore.Exceptions
{
    /// <summary>
    /// The (just about) root of all exceptions for the Diffusion framework.
    /// It extends Exception so don't even need to start there.
    /// </summary>
    /// <remarks>
    /// We should try hard to use more meaningful exceptions than this one
    /// at all points in the code. It indicates a lazy developer :-)
    /// </remarks>
    public class DiffusionBaseException : Exception
    {
        /// <summary>
        /// Every construction logs, so each exception in this hierarchy is logged when created,
        /// even if it is later caught and handled.
        /// </summary>
        public DiffusionBaseException(String message, Exception ex) : base(message, ex)
        {
            LogService.Error(ex);
        }

        public DiffusionBaseException(String message) : base(message)
        {
            LogService.Error(message);
        }

        /// <returns>true( if fatal exception, false) otherwise</returns>
        public bool IsFatalException()
        {
            // True for DiffusionFatalException and any subclass of it.
            return this is DiffusionFatalException;
        }
    }
}
