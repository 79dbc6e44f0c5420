using System;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service
{
    /// <summary>
    /// Service error types.
    /// </summary>
    public class ServiceErrorType
    {
        /// <summary>
        /// Service error.
        /// </summary>
        public const string Service = "SRV";


        /// <summary>
        /// Duplicate error.
        /// </summary>
        public const string Duplicate = "DUP";


        /// <summary>
        /// Timeout error.
        /// </summary>
        public const string Timeout = "TIM";


        /// <summary>
        /// Invalid error.
        /// </summary>
        public const string Invalid = "INV";


        /// <summary>
        /// User error.
        /// </summary>
        public const string User = "USR";


        /// <summary>
        /// Default error.
        /// </summary>
        public const string Unknown = "";

        #region Public Properties

        /// <summary>
        /// Get the error type code.
        /// </summary>
        public string Code { get; set; }
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceErrorType(string code)
        {
            Code = code;
        }

        /// <summary>
        /// User is not matched here, so "USR" parses to Unknown, the same as any unrecognised code.
        /// </summary>
        public static ServiceErrorType Parse(string option)
        {
            if (Service.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return new ServiceErrorType(Service);
            }
            if (Duplicate.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return new ServiceErrorType(Duplicate);
            }
            if (Timeout.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return new ServiceErrorType(Timeout);
            }
            if (Invalid.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return new ServiceErrorType(Invalid);
            }

            // Unrecognised or null input gives an Unknown code, the empty string, and never null.
            return new ServiceErrorType(Unknown);
        }
    }
}
