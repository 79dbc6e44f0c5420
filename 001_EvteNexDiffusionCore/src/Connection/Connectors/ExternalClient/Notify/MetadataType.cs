/*
 * Defines three fixed MetadataType instances, each identified by a one-letter code, and maps a
 * code back to its instance. FromCode builds the lookup from those three instances on first use;
 * an unknown code makes the dictionary indexer throw KeyNotFoundException.
 */
namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify

{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    public class MetadataType
    {
        public static readonly MetadataType XML = new MetadataType("X");
        public static readonly MetadataType Reference = new MetadataType("R");
        public static readonly MetadataType None = new MetadataType("N");

        /// <summary>
        /// Keyed by Code and filled lazily by Initialise.
        /// </summary>
        private static Dictionary<string, MetadataType> theCodeToEnum;

        public MetadataType(string code)
        {
            Code = code;
        }

        public string Code { get; set; }

        public static MetadataType FromCode(string code)
        {
            Initialise();

            return theCodeToEnum[code];
        }

        private static void Initialise()
        {
            if (theCodeToEnum == null)
            {
                theCodeToEnum = new Dictionary<string, MetadataType>
                                {
                                    {XML.Code, XML},
                                    {Reference.Code, Reference},
                                    {None.Code, None}
                                };
            }
        }
    }
}
