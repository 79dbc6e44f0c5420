/*
 * Persists a list of named server details through the isolated-storage Load and Save in
 * BaseDetailsLoader, which call these overrides with a type-restricted BinaryFormatter. When no
 * file exists or the stored one cannot be read, a local TCP entry is added to ServerDetails and
 * the list is written out; otherwise the stored list replaces ServerDetails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Persistence;

namespace EvteNex.DiffusionCore.Connection
{
    public class ServerDetailsLoader : BaseDetailsLoader
    {
        public List<System.Collections.Generic.KeyValuePair<string, ServerDetailsImpl>> ServerDetails { get; set; }

        /// <summary>
        /// Unlike the parameterless constructor, this leaves ServerDetails null until Load fills
        /// it.
        /// </summary>
        public ServerDetailsLoader(string fileName) : base(fileName)
        {
        }

        public ServerDetailsLoader() : base("ExternalClientServerDetails.dat")
        {
            ServerDetails = new List<System.Collections.Generic.KeyValuePair<string, ServerDetailsImpl>>();
        }

        protected override void CreateInitialDetails(IFormatter formatter, Stream stream)
        {
            LogService.Info("");

            ServerDetailsImpl server = new TcpServerDetailsImpl
            {
                Name = "TCP (localhost)",
                Url  = new System.Uri("dpt://localhost:8080")
            };

            // Needed when a failed read has set ServerDetails to null, or when the file-name
            // constructor was used.
            if (ServerDetails == null)
            {
                ServerDetails = new List<System.Collections.Generic.KeyValuePair<string, ServerDetailsImpl>>();
            }

            ServerDetails.Add(new System.Collections.Generic.KeyValuePair<string, ServerDetailsImpl>("TCP (localhost)", server));
            formatter.Serialize(stream, ServerDetails);
        }

        protected override void DeserializeDetails(IFormatter formatter, Stream stream)
        {
            LogService.Info("");

            try
            {
                ServerDetails = formatter.Deserialize(stream) as List<System.Collections.Generic.KeyValuePair<string, ServerDetailsImpl>>;
                if (ServerDetails == null)
                {
                    // The cast yields null for any other stored type; the exception reaches Load,
                    // which empties the file and writes the defaults.
                    throw new FileLoadException("Invalid file; the file selected was not a Server Details container.");
                }
            }
            catch(FileLoadException)
            {
                throw;
            }
        }

        protected override void SerializeDetails(IFormatter formatter, Stream stream)
        {
            LogService.Info("");

            formatter.Serialize(stream, ServerDetails);
        }
    }
}
