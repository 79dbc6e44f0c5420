/*
 * Wraps a Logger with a name and type for editing in a property grid; the Threshold and Formatter
 * properties read and write straight through to the wrapped logger, so changes take effect at
 * once. FileLoggerDetails adds a path and filename and keeps the FileLogger's FileName in step
 * whenever either one changes.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.Windows.Forms;

namespace EvteNex.DiffusionCore.Logging
{
    public class LoggerDetails
    {
        /// <summary>
        /// Logger must not be null, since Threshold and Formatter dereference it on every get and
        /// set.
        /// </summary>
        public LoggerDetails(string loggerName, Logger logger, LoggerType type)
        {
            Name = loggerName;
            Logger = logger;
            Type = type;
        }

        [Description("The type of logger.")]
        [ReadOnly(true)]
        [Category("Type")]
        public LoggerType Type { get; set; }

        [Category("Level")]
        [Description("The threshold, or severity, of logging.")]
        public LogSeverity Threshold
        {
            get
            {
                return Logger.SeverityThreshold;
            }
            set
            {
                Logger.SeverityThreshold = value;
            }
        }

        [ReadOnly(true)]
        [Description("The name of the logger instance.")]
        [Category("Abstract")]
        public string Name { get; set; }

        [Browsable(false)]
        public Logger Logger { get; set; }

        [Browsable(false)]
        public LogEntryFormatter Formatter
        {
            get
            {
                return Logger.Formatter;
            }
            set
            {
                Logger.Formatter = value;
            }
        }

        /// <summary>
        /// Returns Name, so lists or combo boxes that show these objects display the logger's name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class FileLoggerDetails : LoggerDetails
    {
        public FileLoggerDetails(string loggerName, Logger logger, string path, string filename, LoggerType type) : base(loggerName, logger, type)
        {
            // The logger passed in is replaced by a FileLogger first, since the Path and Filename
            // setters cast Logger to FileLogger.
            Logger = new FileLogger(Path + Filename);
            // If either argument is null or empty, the defaults stay: the startup folder plus
            // "DiffusionAPILog.log".
            if (!String.IsNullOrEmpty(path) && !String.IsNullOrEmpty(filename))
            {
                Path = path;
                Filename = filename;
            }
        }

        /// <summary>
        /// Field initializers run before the base constructor, so Path + Filename already holds
        /// these defaults when the constructor builds the FileLogger.
        /// </summary>
        private string theLogFilePath = Application.StartupPath + System.IO.Path.DirectorySeparatorChar;
        private string theLogFilename = "DiffusionAPILog.log";

        [Category("Path")]
        [Description("The path of the log file.")]
        [Editor(typeof(FolderNameEditor), typeof(UITypeEditor))]
        public string Path
        {
            get { return theLogFilePath; }
            set
            {
                // Setting the same path again skips the separator fix and leaves FileName
                // untouched; value must not be null when it differs.
                if(theLogFilePath != value)
                {
                    var separator = System.IO.Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);
                    // For example, with '\' as the separator, "C:\logs" becomes "C:\logs\", and
                    // FileName becomes "C:\logs\DiffusionAPILog.log".
                    if (!value.EndsWith(separator)) value += separator;

                    ((FileLogger)Logger).FileName = value + theLogFilename;
                }
                theLogFilePath = value;
            }
        }

        [Category("Path")]
        [Description("The filename of the log file.")]
        public string Filename
        {
            get { return theLogFilename; }
            set 
            { 
                // Path already ends with a separator, so plain concatenation gives a full file
                // path.
                if(theLogFilename != value)
                {
                    ((FileLogger)Logger).FileName = Path + value;
                }
                theLogFilename = value;
            }
        }

        /// <summary>
        /// Path is set first, so FileName briefly uses the old filename before the Filename setter
        /// updates it.
        /// </summary>
        public void SetPathAndFilename(string path, string filename)
        {
            Path = path;
            Filename = filename;
        }
    }
}
