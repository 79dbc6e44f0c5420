using System.Collections.Generic;
using EvteNex.DiffusionCore.Messaging;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging
{
    /// <summary>
    /// A page holds either strings or records, never both. Read Lines only when IsString is true,
    /// and Records only when IsRecord is true.
    /// </summary>
    public interface ILines
    {
        /// <summary>
        /// Test if the topic contains arbitrary string data rather than 
        /// a <see cref="Record"/> i.e. the <see cref="Lines"/> property
        /// contains valid data.
        /// </summary>
        bool IsString
        {
            get;
        }

        /// <summary>
        /// Test if the topic contains <see cref="Record"/> data and not
        /// arbitrary strings i.e. the <see cref="Records"/> property contains
        /// valid data.
        /// </summary>
        bool IsRecord
        {
            get;
        }

        /// <summary>
        /// Gets a list of lines.
        /// </summary>
        List<string> Lines
        {
            get;
        }

        /// <summary>
        /// Gets a list of records.
        /// </summary>
        List<Record> Records
        {
            get;
        }

    }
}
