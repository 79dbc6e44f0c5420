/*
 * Collects static helpers used across the program: timestamp and elapsed-time formatting, hex and
 * text encoding conversions, gzip compression, reading and writing simple key=value property
 * files, and XML round-tripping of a dictionary through a list of Entry pairs. The methods share
 * no state beyond the two format constants and msPerDay, so any of them can be called on its own
 * and in any order. Property files written by SavePropertiesFile can be read back by
 * LoadProperties because the header line it writes starts with '#', which the loader skips.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using EvteNex.DiffusionCore.Logging;
using System.IO.Compression;
using System.Collections;
using System.Xml.Serialization;

namespace EvteNex.DiffusionCore {
    public static class Utils {
        /// <summary>
        /// Year-first pattern down to milliseconds, shared by FormatMessage and FormatDate; a
        /// colon, not a dot, separates seconds from milliseconds, so a time of 9:05:03.007 is
        /// written as 09:05:03:007.
        /// </summary>
        private const String theDateFormat = "yyyy.MM.dd HH:mm:ss:fff";
        private const String theTimeFormat = "HH:mm:ss:fff";

        /// <summary>
        /// Prefixes the message with the current local time in theDateFormat and one space.
        /// </summary>
        public static string FormatMessage(String message) {
            var sb = new StringBuilder(DateTime.Now.ToString(theDateFormat));
            sb.Append(" ");
            sb.Append(message);
            return sb.ToString();
        }

        /// <summary>
        /// Writes length bytes starting at offset, each as lowercase hex without zero padding and
        /// followed by a space, so bytes 10 and 255 give "a ff "; the 3 * length capacity fits two
        /// digits and a space per byte. offset + length must stay inside data.
        /// </summary>
        public static string DebugPrintHex(byte[] data, int offset, int length) {
            StringBuilder theString = new StringBuilder(3 * length);
            for (int i = 0; i < length; i++) {
                theString.Append(IntToHex(data[offset + i]));
                theString.Append(' ');
            }
            return theString.ToString();
        }

        public static string DebugPrintHex(string data) {           
            // ASCII encoding yields one byte per char, so data.Length is also the byte count;
            // characters outside ASCII are encoded as '?'.
            return DebugPrintHex(Encoding.ASCII.GetBytes(data), 0, data.Length);
        }

        public static String FormatDate(DateTime date) {
            return date.ToString(theDateFormat);
        }

        public static String FormatTime(DateTime time) {
            return time.ToString(theTimeFormat);
        }

        /// <summary>
        /// The long is read as DateTime ticks (100-nanosecond units), not milliseconds, and only
        /// the time of day is printed.
        /// </summary>
        public static String FormatTime(long time) {
            return new DateTime(time).ToString(theTimeFormat);
        }

        public static String FormatTime(String time) {
            // Parses the string as a tick count; a non-numeric string makes long.Parse throw.
            return new DateTime(long.Parse(time)).ToString(theTimeFormat);
        }

        /// <summary>
        /// Returns the whole file text, or an empty string when the file or its directory does not
        /// exist; other I/O errors, such as access denied, propagate to the caller.
        /// </summary>
        public static String ReadFile(String fileName) {
            var allText = String.Empty;

            try {
                using (TextReader tr = new StreamReader(fileName)) {
                    allText = tr.ReadToEnd();
                }
            }
            catch (FileNotFoundException) {
                // Handle via business logic
            }
            catch (DirectoryNotFoundException) {
                // Handle via business logic
            }

            return allText;
        }

        // 'd' is "common language for decimal" - 'x' is "relatively terse hexadecimal"    
        public static string IntToHex(int number) { return String.Format("{0:x}", number); }

        // Convenience method to convert a string of hexadecimal digits into an int.
        public static int HexToInt(string hexString) { return int.Parse(hexString, System.Globalization.NumberStyles.HexNumber, null); }

        /// <summary>
        /// Enum.Parse accepts a member name or a numeric string and the boxed result is converted
        /// to int; an unknown name throws ArgumentException.
        /// </summary>
        public static int GetValueForEnumeratedType(Type enumType, string value) {
            return Convert.ToInt32(Enum.Parse(enumType, value));
        }

        /// <summary>
        /// Uses Encoding.Default, the same encoding as ConvertStringToByteArray and GetBytes, so
        /// text converted with those methods comes back unchanged.
        /// </summary>
        public static String ConvertByteArrayToString(byte[] byteArray) {
            return new String(Encoding.Default.GetChars(byteArray));
        }

        public static byte[] ConvertStringToByteArray(String str) {
            return Encoding.Default.GetBytes(str);
        }

        public static byte ToByte(char c) {
            return Convert.ToByte(c);
        }

        /// <summary>
        /// True only when no argument is null or empty; with no arguments at all, All returns true.
        /// </summary>
        public static bool AreValidStringValues(params string[] values) {
            return values.All(str => !String.IsNullOrEmpty(str));
        }

        public static byte[] GetBytes(string str) {
            return Encoding.Default.GetBytes(str);
        }

        /// <summary>
        /// Returns the gzip form of theBytes and sets numberOfCompressedBytes to its length; for
        /// null or empty input it returns null and leaves numberOfCompressedBytes unchanged.
        /// </summary>
        public static byte[] Compress(byte[] theBytes, ref long numberOfCompressedBytes) {
            byte[] data;
            if ((theBytes != null) && (theBytes.Length > 0) && (theBytes.Length > 0)) {
                using (var ms = new MemoryStream()) {
                    using (var compress = new GZipStream(ms, CompressionMode.Compress)) {
                        compress.Write(theBytes, 0, theBytes.Length);
                    }

                    // ToArray runs after the GZipStream is disposed because disposing writes the
                    // last compressed block and the gzip trailer; MemoryStream.ToArray still works
                    // after the stream has been closed.
                    data = ms.ToArray();
                    numberOfCompressedBytes = data.Length;

                    return data;
                }
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Input must be valid Base64, otherwise FormatException is thrown; the decoded bytes are
        /// read as UTF-8.
        /// </summary>
        public static String DecodeFromBase64(string encodedData) {
            var encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return Encoding.UTF8.GetString(encodedDataAsBytes, 0, encodedDataAsBytes.Length);
        }

        public static bool IsValidCodePoint(int codePoint) {
            // Accepts the whole Unicode range from 0 through 0x10FFFF; negative and larger values
            // are rejected.
            return codePoint >= 0 && codePoint <= 0x10FFFF;
        }

        /// <summary>
        /// True only when no argument is null; an empty argument list gives true.
        /// </summary>
        public static bool AreAllObjectsValid(params object[] objects) {
            return objects.All(obj => obj != null);
        }

        /// <summary>
        /// Returns the current time in milliseconds UTC since the epoch (Midnight, 1/1/1970)
        /// </summary>
        /// <returns></returns>
        public static double GetCurrentTimeMillis() {
            // The epoch has DateTimeKind.Unspecified, but only its ticks are used, so subtracting
            // them from the UtcNow ticks gives UTC milliseconds.
            var epoch = new DateTime(1970, 1, 1);
            var utcDate = DateTime.UtcNow;
            var ts = new TimeSpan(utcDate.Ticks - epoch.Ticks);
            return ts.TotalMilliseconds;
        }

        /// <summary>
        /// Returns theDate as milliseconds since the same epoch, not the time elapsed since
        /// theDate; a Local or Unspecified date is first converted to UTC using the local time
        /// zone, while a Utc date is kept as is.
        /// </summary>
        public static double GetElapsedTimeMillis(DateTime theDate) {
            var epoch = new DateTime(1970, 1, 1);
            var utcDate = theDate.ToUniversalTime();
            var ts = new TimeSpan(utcDate.Ticks - epoch.Ticks);
            return ts.TotalMilliseconds;
        }

        /// <summary>
        /// 86,400,000 milliseconds in a day, held as a long so that days * msPerDay below is
        /// computed in long.
        /// </summary>
        static long msPerDay = 24 * 60 * 60 * 1000;

        /// <summary>
        /// Formats the time passed in milliseconds as the elapsed days, hours, minutes and seconds
        /// </summary>
        /// <param name="millis"></param>
        /// <returns></returns>
        public static string FormatElapsedTime(long millis) {
            // Zero and negative inputs return a fixed text. Otherwise, for example, 90,061,000 ms
            // gives 1 day, then 3,661 s left, 1 hour, 61 s left, 1 minute and 1 s, so the text is
            // "1 day  1 hour  1 minute  1 second "; milliseconds below one second are dropped.
            if (millis <= 0) {
                return "0 seconds";
            }

            StringBuilder s = new StringBuilder();

            long numberOfMillis = millis;

            // Decimal division with Floor gives whole days; the day count is removed from the
            // milliseconds before hours, minutes and seconds are taken from the rest.
            int days = (int)Math.Floor((decimal)numberOfMillis / msPerDay);
            if (days > 0) {
                // Get rid of the number of days out of the total milliseconds
                numberOfMillis -= days * msPerDay;

                if (days == 1) {
                    s.Append(days + " day ");
                }

                if (days > 1) {
                    s.Append(days + " days ");
                }
            }

            //  Convert to seconds
            long numberOfSeconds = numberOfMillis / 1000;

            // Get the hours value from our seconds
            long numberOfHours = numberOfSeconds / 3600;
            if (numberOfHours > 0) {
                if (numberOfHours == 1) {
                    s.Append(" 1 hour ");
                }
                else {
                    s.Append(numberOfHours + " hours ");
                }

                // Get rid of the number of hours out of the total seconds
                numberOfSeconds -= numberOfHours * 3600;
            }

            // Get the minutes value from the seconds
            long numberOfMinutes = numberOfSeconds / 60;
            if (numberOfMinutes > 0) {
                if (numberOfMinutes == 1) {
                    s.Append(" 1 minute ");
                }
                else {
                    s.Append(numberOfMinutes + " minutes ");
                }

                // Get rid of the minutes out of the seconds
                numberOfSeconds -= numberOfMinutes * 60;
            }

            // The seconds part is always written, even when it is zero, so 60,000 ms gives " 1
            // minute 0 seconds ".
            if (numberOfSeconds == 1) {
                s.Append(" 1 second ");
            }
            else {
                s.Append(numberOfSeconds + " seconds ");
            }

            return s.ToString();
        }

        public static String GetServerName() {
            // Returns the host name of the local machine.
            return Dns.GetHostName();
        }

        /// <summary>
        /// Expects an even number of hex digits in upper or lower case; each pair becomes one byte,
        /// with the first digit as the high nibble.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex) {
            var arr = new byte[hex.Length / 2];

            // Indexed by the uppercased character minus '0': digits land on 0 to 9, the seven
            // slots for the characters between '9' and 'A' hold 0, and 'A' to 'F' land on 10 to
            // 15.
            int[] hexVals = {
                               0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 0, 0, 0, 0, 0, 0,
                               10, 11, 12, 13, 14, 15
                           };

            int byteIndex = 0;
            int index = 0;
            while (index < hex.Length) {
                // For "4f": '4' gives index 4 and value 4, 'f' uppercases to 'F' at index 22 and
                // value 15, so the byte is 4 << 4 | 15 = 0x4F.
                arr[byteIndex] = (byte)((hexVals[Char.ToUpper(hex[index]) - '0'] << 4) | hexVals[Char.ToUpper(hex[index + 1]) - '0']);
                index += 2;
                byteIndex += 1;
            }

            return arr;
        }

        public static Dictionary<string, string> LoadProperties(string fileName) {
            var properties = new Dictionary<string, string>();

            // The whole file is read at once; a missing file throws instead of giving an empty
            // dictionary.
            foreach (string fileLine in System.IO.File.ReadAllLines(fileName)) {
                // Skips blank lines, lines starting with ';', '#' or an apostrophe, and lines
                // without '='; a comment marker after leading spaces is not recognised.
                if (!String.IsNullOrEmpty(fileLine) && !fileLine.StartsWith(";")
                && !fileLine.StartsWith("#") && !fileLine.StartsWith("'") && fileLine.Contains('=')) {
                    // Splits at the first '=', so the value may itself contain '='; " a = b=c "
                    // gives key "a" and value "b=c".
                    var index = fileLine.IndexOf('=');
                    var key = fileLine.Substring(0, index).Trim();
                    var value = fileLine.Substring(index + 1).Trim();

                    // One matching pair of surrounding double or single quotes is removed, keeping
                    // any whitespace inside them.
                    if ((value.StartsWith("\"") && value.EndsWith("\"")) || (value.StartsWith("'") && value.EndsWith("'"))) {
                        value = value.Substring(1, value.Length - 2);
                    }
                    // Add throws ArgumentException when the same key appears twice in the file.
                    properties.Add(key, value);
                }
            }

            return properties;
        }

        /// <summary>
        /// Writes a '#' header line with the local creation time, then one key=value line per
        /// entry, with values written unquoted.
        /// </summary>
        public static void SavePropertiesFile(Dictionary<string, string> properties, string fileName, int fileType) {
            try {
                using (TextWriter writer = new StreamWriter(fileName)) {
                    writer.WriteLine("#File created: " + DateTime.Now.ToLongDateString() + " at " + DateTime.Now.ToLongTimeString());

                    foreach (KeyValuePair<string, string> kvp in properties) {
                        writer.WriteLine(kvp.Key + "=" + kvp.Value);
                    }
                }
            }
            catch (Exception e) {
                // Any failure, including a bad path, is logged as fatal and not rethrown, so
                // callers get no sign that the file was not written.
                LogService.Fatal(e);
            }
        }

        public static string GetLongDateTimeWithMilliseconds(DateTime dt) {
            // Milliseconds are appended without padding, so 5 ms gives ".5" and 500 ms gives
            // ".500".
            return dt.ToLongDateString() + " " + dt.ToLongTimeString() + "." + dt.Millisecond;
        }

        /// <summary>
        /// Public fields and a parameterless constructor let XmlSerializer create and fill entries
        /// when the list is read back.
        /// </summary>
        public class Entry {
            public object key = null;
            public object value = null;

            public Entry() {
            }

            public Entry(object key, object value) {
                this.key = key;
                this.value = value;
            }
        }

        /// <summary>
        /// Copies every key and its value into a List&lt;Entry&gt;, because XmlSerializer cannot
        /// serialize an IDictionary directly, and writes that list as XML.
        /// </summary>
        public static void Serialize(TextWriter writer, IDictionary dictionary) {
            var entries = new List<Entry>(dictionary.Count);
            entries.AddRange(dictionary.Keys.Cast<object>().Select(key => new Entry(key, dictionary[key])));
            var serializer = new XmlSerializer(typeof(List<Entry>));
            serializer.Serialize(writer, entries);
        }

        public static void Deserialize(TextReader reader, IDictionary dictionary) {
            // The dictionary is cleared first, so it holds only what the XML contains; indexer
            // assignment means a repeated key keeps its last value.
            dictionary.Clear();
            var serializer = new XmlSerializer(typeof(List<Entry>));
            var entries = (List<Entry>)serializer.Deserialize(reader);
            foreach (Entry entry in entries) {
                dictionary[entry.key] = entry.value;
            }
        }

        /// <summary>
        /// Turns the escapes \t, \r, \n and \\ into their characters; any other escaped letter
        /// keeps its backslash, so the text a\tb\q becomes a, a tab, b, then \q.
        /// </summary>
        public static string ConvertEscapedCharacters(string inputString) {
            if (inputString == null) {
                return null;
            }

            var sb = new StringBuilder(inputString.Length);
            for (var i = 0; i < inputString.Length; i++) {
                if (inputString[i].Equals('\\') && i + 1 < inputString.Length) {
                    // Skips the backslash to read the escape letter. A backslash that ends the
                    // string has no letter and is kept as written.
                    i++;
                    if (inputString[i].Equals('t')) {
                        sb.Append('\t');
                    }
                    else if (inputString[i].Equals('r')) {
                        sb.Append('\r');
                    }
                    else if (inputString[i].Equals('n')) {
                        sb.Append('\n');
                    }
                    else if (inputString[i].Equals('\\')) {
                        sb.Append('\\');
                    }
                    else {
                        sb.Append("\\" + inputString[i]);
                    }
                }
                else {
                    sb.Append(inputString[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes each byte as its index in brackets followed by two lowercase hex digits,
        /// separated by commas: bytes 0x0A and 0xFF give "[0]0a, [1]ff", and an empty array gives
        /// an empty string.
        /// </summary>
        public static string BytesToHexString(byte[] bytes) {
            var sb = new StringBuilder();
            for (var i = 0; i < bytes.Length; ++i) {
                sb.Append(String.Format("[{0}]", i) + bytes[i].ToString("x2"));
                if (i < bytes.Length - 1) {
                    sb.Append(", ");
                }
            }

            return sb.ToString();
        }
    }
}
