using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.IsolatedStorage;
using System.IO;
using EvteNex.DiffusionCore.Logging;

namespace EvteNex.DiffusionCore.Persistence
{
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
            formatter.FilterLevel                   = TypeFilterLevel.Low;
            formatter.Binder                        = new DetailsBinder(GetType());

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

						stream.Position = 0;
						stream.SetLength(0);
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
		
			using(Stream stream = new IsolatedStorageFileStream(Filename, theMode, store))
			{
				// Command to serialize:
				try
				{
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
                LogService.Error(string.Format("No files found in Isolated Storage with the prefix '{0}'.", prefix));
            }
        }

        /// <summary>
        /// The machine store is shared by every user, so a details file may not be this program's.
        /// Only the loader's and this library's own types, and the framework types that details
        /// hold, are read from it; any other type makes the read fail and the defaults are written.
        /// </summary>
        private sealed class DetailsBinder : SerializationBinder
        {
            private static readonly Type[] theFrameworkTypes = { typeof(string), typeof(Guid), typeof(Uri), typeof(IPAddress), typeof(IPEndPoint), typeof(List<>), typeof(KeyValuePair<,>), typeof(LinkedList<>) };
            private readonly Type theLoaderType;

            public DetailsBinder(Type loaderType)
            {
                theLoaderType = loaderType;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsAllowed(type))
                {
                    throw new SerializationException("A details file may not hold the type " + type);
                }
                return type;
            }

            private bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    return theFrameworkTypes.Contains(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
                }
                if (typeof(Delegate).IsAssignableFrom(type))
                {
                    return false;
                }
                return type.IsPrimitive || type.IsEnum || theFrameworkTypes.Contains(type)
                    || type.Assembly == theLoaderType.Assembly || type.Assembly == typeof(BaseDetailsLoader).Assembly;
            }
        }
	}
}
