using System;
using System.IO;

namespace EvteNex.DiffusionCore.Logging
{
    /// <summary>
    /// <para>FileLogger extends the <see cref="Logger"/> class and supports logging to a File.</para>
    /// </summary>
    public class FileLogger : Logger
    {
        /// <summary>
        /// <para>Blank constructor for FileLogger - allows the derived class (FileRollOverLogger) to build the filename</para>
        /// </summary>
        protected FileLogger() { }

        /// <summary>
        /// <para>The explicit constructor, <see cref="FileLogger.FileLogger(string)"/> is the class constructor for <see cref="FileLogger"/>.</para>
        /// </summary>
        /// <param name="aFileName">The fully qualified filename of the File to log to.</param>
        public FileLogger(string aFileName)
            : this()
        {
            FileName = aFileName;
        }

        /// <summary>
        /// <para>Gets/Sets the fully qualified filename of the File used by the <see cref="FileLogger"/>.</para>
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// FileMode.Append creates the file if it is missing and writes at its end. The file is
        /// opened and closed for each line, so nothing stays locked between writes.
        /// </summary>
        private FileStream CreateFileStream()
        {
            return new FileStream(FileName, FileMode.Append);
        }

        private FileStream GetFileStream()
        {
            try
            {
                return CreateFileStream();
            }
            catch (DirectoryNotFoundException)
            {
                // Only a missing directory is retried: the directory is created once and the open
                // is tried again. A second failure propagates to GetStreamWriter. A relative
                // FileName resolves against the current directory.
                FileInfo info = null;
                if (!String.IsNullOrEmpty(FileName))
                {
                    info= new FileInfo(FileName);
                }

                if (info != null && info.DirectoryName != null) Directory.CreateDirectory(info.DirectoryName);

                return CreateFileStream();
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
        }

        /// <summary>
        /// Any failure to open, including a null FileName, yields null instead of an exception.
        /// </summary>
        private StreamWriter GetStreamWriter()
        {
            StreamWriter toReturn = null;

            try
            {
                toReturn = new StreamWriter(GetFileStream());
            }
            catch (Exception)
            {
            }

            return toReturn;
        }

        /// <summary>
        /// <para>Writes a string to the associated File.</para>
        /// </summary>
        /// <param name="s">the string to be written as a new line to the associated File.</param>
        /// <returns>True if the line was logged successfully, false otherwise.</returns>
        protected override bool WriteToLog(string s)
        {
            StreamWriter writer = GetStreamWriter();

            if (writer == null) return false;

            // Disposing the writer also closes the file stream, which flushes the line.
            using (writer)
            {
                writer.WriteLine(s);
            }

            return true;
        }
    }
}
