using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.IsolatedStorage;
using System.IO;
using EvteNex.DiffusionCore.Logging;

namespace EvteNex.DiffusionCore.Persistence
{
	/// <summary>
	/// Keeps one file in machine-wide isolated storage. Subclasses supply the create, read and
	/// write steps, and Load and Save own the stream around them.
	/// </summary>
	public abstract class BaseDetailsLoader
	{
		protected string Filename { get; set; }

        /// <summary>
        /// Constructs a new instance of a BaseDetailsLoader.
        /// </summary>
        /// <param name="fileName">Filename on Isolated Storage used to store persisted information.</param>
		protected BaseDetailsLoader(string fileName)
		{
			Filename = fileName;
		}

		/// <summary>
		/// Creates the initial details when no stored details can be used.
		/// </summary>
		protected virtual void CreateInitialDetails(IFormatter formatter, Stream stream)
		{
		}

        protected virtual void DeserializeDetails(IFormatter formatter, Stream stream)
        {
        }

        protected virtual void SerializeDetails(IFormatter formatter, Stream stream)
        {
            
        }

        /// <summary>
        /// Checks to see if the preference file exists.
        /// </summary>
        public bool PreferenceFileExists()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetMachineStoreForAssembly();
            // Filename is used as a search pattern, so any match counts as existing.
            string[] result = store.GetFileNames(Filename);
            return (result.Length > 0);
        }

        /// <summary>
        /// Loads preferences from isolated storage.
        /// </summary>
		public void Load()
		{
			IsolatedStorageFile store				= IsolatedStorageFile.GetMachineStoreForAssembly();
			BinaryFormatter formatter 				= new BinaryFormatter();
            // The Low filter level restricts which types the formatter will deserialize.
            formatter.FilterLevel                   = TypeFilterLevel.Low;

			// With no stored file, it is created and the subclass writes defaults. Failures in
			// that step are only logged.
			if (store.GetFileNames(Filename).Length  <= 0)
			{
				try
				{
					using (Stream stream = new IsolatedStorageFileStream(Filename, FileMode.Create, store))
					{
						CreateInitialDetails(formatter, stream);
					}
				}
				catch(Exception ex)
				{
					LogService.Error(ex.Message);
				}
			} 
			else 
			{
				using(Stream stream = new IsolatedStorageFileStream(Filename, FileMode.Open, store))
				{ 
					try 
					{
						DeserializeDetails(formatter, stream);
					}
					catch(Exception ex)
					{
						// If we can not deserialize the file we need to clear it, and then create new defaults.
						LogService.Error("Unable to deserialize details: " + ex.Message);

						// The stream is rewound and truncated so no bytes of the unreadable
						// content remain after shorter defaults.
						stream.Position = 0;
						stream.SetLength(0);
						// Exceptions from this rewrite are not caught and propagate out of Load.
						CreateInitialDetails(formatter, stream);
					}
				}
			}
		}

        /// <summary>
        /// Saves preferences to isolated storage.
        /// </summary>
		public void Save()
		{
			IsolatedStorageFile store 		    = IsolatedStorageFile.GetMachineStoreForAssembly();
			BinaryFormatter formatter      	    = new BinaryFormatter();
            formatter.FilterLevel               = TypeFilterLevel.Low;
			FileMode theMode					= FileMode.Open;

			if (store.GetFileNames(Filename).Length >= 0)
			{
				theMode = FileMode.Create;
			}
		
			// FileMode.Create truncates an existing file, so each save starts from an empty
			// stream.
			using(Stream stream = new IsolatedStorageFileStream(Filename, theMode, store))
			{
				// Command to serialize:
				try
				{
					// Serialization errors are logged, not rethrown. The file may be left empty or
					// partly written.
					SerializeDetails(formatter, stream);
				}
				catch(Exception ex)
				{
					LogService.Error("Unable to serialize details: " + ex.Message);
				}
			}
		}

        /// <summary>
        /// Clears all preference files that start with a specified prefix from Isolated Storage.
        /// </summary>
        public static void ClearAll(string prefix)
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetMachineStoreForAssembly();
            // The pattern matches every file whose name starts with the prefix. A failed delete is
            // logged and the loop moves on.
            string[] result = store.GetFileNames(prefix + "*");

            if (result.Length > 0)
            {
                foreach (string s in result)
                {
                    try
                    {
                        store.DeleteFile(s);
                    }
                    catch(Exception ex)
                    {
                        LogService.Error(string.Format("Unable to delete the file '{0}' because: {1}", s, ex.Message));
                    }
                }
            }
            else
            {
                // Finding no files is logged as an error but does not throw.
                LogService.Error(string.Format("No files found in Isolated Storage with the prefix '{0}'.", prefix));
            }
        }
	}
}
