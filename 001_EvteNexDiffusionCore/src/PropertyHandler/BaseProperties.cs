using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO.IsolatedStorage;

namespace EvteNex.DiffusionCore.PropertyHandler
{
    /// <summary>
    /// A class that will load in the Diffusion properties appropriate to the current instantiation
    /// of the Diffusion classes.
    /// </summary>
    public abstract class BaseProperties : PropertyHandlerImpl
    {
        /// <summary>
        /// Returns the name of the properties held.
        /// </summary>
        protected abstract string GetPropertiesName();

        /// <summary>
        /// Stores the last time the properties file was modified.
        /// 
        /// If the date stored does not match the last time modified for the file
        /// on disk then the property file has been modified and the new values 
        /// will be derived.
        /// </summary>
        private DateTime LastTimeModified { get; set; }

        /// <summary>
        /// A FileInfo object holding the underlying diffusion.properties file.
        /// 
        /// The file is stored at first access in case the user.dir property is changed.
        /// </summary>
        private FileInfo PropertiesFileInfo { get; set;}

        /// <summary>
        /// Indicates whether the properties loaded are locked down at load or will be automatically
        /// updated based on a change of value to the properties file.
        /// </summary>
        private bool IsDynamic { get; set;}

        /// <summary>
        /// Indicates whether the properties are loaded from the Properties file or embedded
        /// within the Diffusion dll.
        /// </summary>
        private bool LoadFromFile { get; set; }

        /// <summary>
        /// Indicates whether the properties are to be retrieved from isolated storage.
        /// </summary>
        private bool UseIsolatedStorage { get; set; }

        /// <summary>
        /// Controlled externally, holds the directory to search for the properties file within.
        /// 
        /// If not externally set the execution directory is used
        /// </summary>
        private static DirectoryInfo PropertiesDirectory { get; set; }

        /// <summary>
        /// List files opened, useful for debugging issues surrounding properties not being where
        /// you want them to be.
        /// </summary>
        private static LinkedHashMap<string, FileInfo> LoadedPropertyFiles { get; set;}

        /// <summary>
        /// Builds the internal properties container.
        /// </summary>
        /// <param name="dynamic">Mark as a dynamic method</param>
        /// <param name="loadFromFile">Whether the properties are loaded from a file</param>
        /// <param name="useIsolatedStorage">Whether the properties are held in isolated storage</param>
        protected BaseProperties(bool dynamic, bool loadFromFile, bool useIsolatedStorage)
        {
            // These flags must be set before LoadProperties runs, because it reads them.
            LoadFromFile = loadFromFile;
            // Assigning here replaces the shared static map, so entries recorded by earlier
            // instances are dropped.
            LoadedPropertyFiles = new LinkedHashMap<string, FileInfo>();
            UseIsolatedStorage = useIsolatedStorage;

            try
            {
                IsDynamic = LoadProperties(dynamic);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Externally set the directory we are locating the properties file.
        ///
        /// Can be used to help locate specific files for testing purposes. 
        /// 
        /// Note: Directory is verified to exist before setting.
        /// </summary>
        /// <param name="dirName">The directory holding the properties file</param>
        public static void SetPropertiesDirectory(string dirName)
        {
            try
            {
                var dir = new DirectoryInfo(dirName);
                if (dir.Exists)
                {
                    // A directory that does not exist is ignored and the previous one stays. The
                    // setting is static, but each instance reads it only once, when its file info
                    // is first resolved.
                    PropertiesDirectory = dir;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the name of the properties file associated with the properties held.
        /// Adds the ".properties" extension.
        /// </summary>
        protected string GetPropertiesFileName()
        {
            // For "diffusion" this gives "diffusion.properties".
            return GetPropertiesName() + ".properties";
        }

        /// <summary>
        /// Returns the name of the isolated store resource associated with the properties held.
        /// Adds the "properties" suffix.
        /// </summary>
        protected string GetIsolatedStoreResourceName()
        {
            // For "diffusion" this gives "diffusionproperties", the embedded resource property
            // name.
            return GetPropertiesName() + "properties";
        }

        /// <summary>
        /// Helper function to check as to whether the given integer value is a valid port.
        /// </summary>
        /// <param name="key">Key that holds the port used for better property in error handling.</param>
        /// <returns>The valid port as an integer.</returns>
        /// <exception cref="DiffusionPropertyException">Thrown if port is not defined properly.</exception>
        protected int GetPort(string key)
        {
            var port = GetIntegerProperty(key);

            // The range 0 to 65535 is inclusive, so 0 is accepted. A missing or non-numeric value
            // has already thrown in GetIntegerProperty.
            if (port < 0 || port > 65535)
            {
                // Invalid port is being set, throw exception
                throw new DiffusionPropertyException(
                    "Invalid port number specified in property " + key);
            }

            return port;
        }

        /// <summary>
        /// Overridden  get property method that also handless looking up the last
        /// modified date for dynamic text.
        /// </summary>
        /// <param name="key">key to resolve</param>
        public override String GetProperty(string key)
        {
            if (IsDynamic)
            {
                // Dynamic property file - this must now be checked
                try
                {
                    // Every lookup lands here, including the typed and list getters in the base
                    // class. Reload happens whenever the file's last write time differs from the
                    // value recorded at the last load. IsDynamic is true only after a file load,
                    // so PropertiesFileInfo is set here.
                    if (LastTimeModified != File.GetLastWriteTime(PropertiesFileInfo.FullName))
                    {
                        // Property file has updated, re-set values to this new file.
                        IsDynamic = LoadProperties(IsDynamic);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return base.GetProperty(key);
        }

        /// <summary>
        /// Loads the property file and updates the Diffusion properties.
        /// 
        /// Loading the properties from the location required.
        /// 
        /// Once the properties are loaded then the update will occur.
        /// If the file is dynamic then we need to update the last modified at this
        /// time to ensure that percieved version is the same as the file.
        /// </summary>
        private bool LoadProperties(bool dynamic)
        {
            // Use a local property store to that if we don't touch inner Diffusion properties
            // and load it in fails (no file, incorrect permissions
            var newProperties = new Properties();

            if (LoadFromFile)
            {
                // Get a Properties file info if we haven't already
                if (PropertiesFileInfo == null)
                {
                    PropertiesFileInfo = GetPropertiesFileInfo();
                }

                if (PropertiesFileInfo != null)
                {
                    // Load up the file into the new proeprties
                    try
                    {
                        if (UseIsolatedStorage)
                        {
                            LoadPropertiesFromIsolatedStorage(newProperties);
                        }
                        else
                        {
                            try
                            {
                                using (var stream = new FileStream(PropertiesFileInfo.ToString(), FileMode.Open, FileAccess.Read))
                                {
                                    newProperties.Load(stream);
                                }
                            }
                            catch (FileNotFoundException ex)
                            {
                                LogService.Error(ex.Message);
                                // A missing file is not an error. The built-in defaults are loaded
                                // instead, and the instance still counts as file-backed.
                                LoadPropertiesFromEmbeddedResource(newProperties);
                            }
                        }

                        Properties = newProperties;

                        if (dynamic)
                        {
                            // The reload baseline is recorded only for dynamic loads. Static loads
                            // never compare it again.
                            LastTimeModified = File.GetLastWriteTime(PropertiesFileInfo.FullName);
                        }

                        // This requires LoadedPropertyFiles to exist, which is why the constructor
                        // creates it before loading.
                        SetLoadedPropertyFile(GetPropertiesName(), PropertiesFileInfo);
                        return dynamic;
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex.Message);
                        throw;
                    }
                }
            }
            else
            {
                // Embedded-only instances never reload, whatever dynamic was requested, because
                // false is returned here.
                LoadPropertiesFromEmbeddedResource(newProperties);
                Properties = newProperties;
                return false;
            }

            // This is reached only when no file info could be resolved. Reloading is then switched
            // off.
            return false;
        }


        /// <summary>
        /// Override the default Diffusion properties with the embedded resources string.
        /// </summary>
        private void LoadPropertiesFromEmbeddedResource(Properties properties)
        {
            var resources = GetEmbeddedResourceString();
            PopulateAndLoadFromStringReader(resources, properties);
        }

        /// <summary>
        /// Populating method that reads from the isolated storage and transfers the contents
        /// of the Properties file to a given properties object.
        /// </summary>
        private void LoadPropertiesFromIsolatedStorage(Properties properties)
        {
            // On first use the store is seeded with the embedded defaults and then read back. This
            // gives SavePropertiesToIsolatedStorage an existing file to overwrite. Any failure
            // falls back to the embedded string.
            var isolatedStore = IsolatedStorageFile.GetMachineStoreForAssembly();
            var resources = GetEmbeddedResourceString();

            // If this file does not yet exist then write embedded resources into it
            if (isolatedStore.GetFileNames(PropertiesFileInfo.ToString()).Length == 0)
            {
                try
                {
                    using (Stream stream = new IsolatedStorageFileStream(PropertiesFileInfo.ToString(), FileMode.Create, isolatedStore))
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.Write(resources);
                        }


                    properties.Load(
                        new IsolatedStorageFileStream(PropertiesFileInfo.ToString(), FileMode.Open, FileAccess.Read, isolatedStore)
                        );
                }
                catch (Exception ex)
                {
                    LogService.Error(ex.Message);

                    PopulateAndLoadFromStringReader(resources, properties);
                }
            }
            else
            {
                // File already exists, just open it
                try
                {
                    properties.Load(
                        new IsolatedStorageFileStream(PropertiesFileInfo.ToString(), FileMode.Open, FileAccess.Read, isolatedStore)
                        );
                }
                catch (Exception)
                {
                    // Can't find the file, so continue with the embedded resources
                    PopulateAndLoadFromStringReader(resources, properties);
                }
            }
        }

        /// <summary>
        /// Populating method that reads from the current properties object and
        /// stores with the optional header the current status.
        /// </summary>
        private void SavePropertiesToIsolatedStorage(string header)
        {
            // Only an existing store file is rewritten, and FileMode.Create truncates it first.
            // Write errors are logged and not rethrown.
            var isolatedStore = IsolatedStorageFile.GetMachineStoreForAssembly();

            // If this file does not exist don't seek to save the properties
            // we cannot currently add a properties file to the isolated storage 
            if (isolatedStore.GetFileNames(PropertiesFileInfo.ToString()).Length > 0)
            {
                try
                {
                    using (
                        Stream stream = new IsolatedStorageFileStream(PropertiesFileInfo.ToString(), FileMode.Create,
                                                                      isolatedStore))
                    {
                        Properties.Store(stream, header);
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error(ex.Message);
                    return;
                }

            }
        }

        /// <summary>
        /// Saves the internal properties to disk.
        ///
        /// Stores any header provided to the file.
        /// </summary>
        public void SaveProperties(string header)
        {
            // PropertiesFileInfo is set only when loadFromFile was true, so saving assumes a
            // file-backed instance.
            if (UseIsolatedStorage)
            {
                // Annoyingly we cannot modify the contents of the embedded resources,
                // therefore we override these and load in the saved version of these files
                // from the isolated storage.
                SavePropertiesToIsolatedStorage(header);
            }
            else
            {
                try
                {
                    // Truncate requires the file to exist already, so this throws rather than
                    // creating it. The header is written only on the isolated storage path.
                    using (var stream = new FileStream(PropertiesFileInfo.ToString(), FileMode.Truncate))
                    {
                        Properties.Store(stream, null);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Populates and loads a given property set from the resource string.
        /// </summary>
        private static void PopulateAndLoadFromStringReader(string resourceString, Properties properties)
        {
            // An empty string loads no entries.
            var stringReader = new StringReader(resourceString);
            properties.Load(stringReader);
        }

        /// <summary>
        /// Determines the resource string dependant upon our current instance properties.
        /// </summary>
        /// <returns>An embedded resource string for the properties we are loading.</returns>
        private string GetEmbeddedResourceString()
        {
            // The resource property is looked up by name, for example "diffusionproperties". If no
            // such property exists, an empty string is returned and nothing is loaded.
            var resources = Type.GetType("EvteNex.DiffusionCore.Resources");
            var resourceString = GetIsolatedStoreResourceName();
            var propertyInfo = resources.GetProperty(resourceString, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.Static);

            // Reading the property of the resources class via reflection is equivalent
            // to looking the string up through a ResourceManager, since we can statically
            // determine the ResourceString property.

            if (propertyInfo != null)
            {
                var resourceMethod = propertyInfo.GetValue(resources, null) as string;
                return resourceMethod;
            }

            return "";
        }

        /// <summary>
        /// Returns a FileInfo we are going to read the Properties from.
        /// </summary>
        /// <returns>a FileInfo based on diffusion.properties inside the Directory.</returns>
        private FileInfo GetPropertiesFileInfo()
        {
            FileInfo file;
            var propertiesFileName = GetPropertiesFileName();

            // In isolated storage the bare name is used, so ToString() gives
            // "diffusion.properties" as the store file name, with no directory.
            if (UseIsolatedStorage)
            {
                // Isolated storage must be path independent since we never know which directory
                // we have access to.  Therefore return the file name immediately.
                return new FileInfo(propertiesFileName);
            }

            // Search order is: the directory set through SetPropertiesDirectory if the file exists
            // there, then the startup path. The startup path is returned even when the file is
            // absent, and the later FileNotFoundException falls back to the embedded defaults.
            var dir = PropertiesDirectory;

            if (dir != null)
            {
                try
                {
                    file = new FileInfo(Path.Combine(dir.FullName, propertiesFileName));

                    // No need to check whether this can be loaded, if we cannot load later
                    // it is recorded in the exception more effectively.
                    if (file.Exists)
                    {
                        // Errors building the path are ignored so the startup path is still tried.
                        return file;
                    }
                }
                catch (Exception)
                {
				}
            }

            // Otherwise fall back to the application's startup directory.

            return new FileInfo(System.Windows.Forms.Application.StartupPath + "\\" + propertiesFileName);
        }

        /// <summary>
        /// Puts a given file under a given name into a set of property files
        /// we have loaded during the execution of the code.
        /// </summary>
        /// <param name="name">name given to the loaded properties file</param>
        /// <param name="file">FileInfo that holds this file</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void SetLoadedPropertyFile(string name, FileInfo file)
        {
            // Synchronized because the map is static and shared by all instances.
            LoadedPropertyFiles.Add(name, file);
        }
    }
}
