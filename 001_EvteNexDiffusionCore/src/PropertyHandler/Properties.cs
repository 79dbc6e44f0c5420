using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace EvteNex.DiffusionCore.PropertyHandler
{
	/// <summary>
	/// A Win95/NT style configuration file format similar to Windows INI files.
	/// </summary>
	/// <remarks>
	/// Properties is a Win95/NT style configuration file format similar to Windows INI files.
	/// <para>Example :
	/// [ Subscribing ]
	/// timeout=5000
	/// packetLength=4096
	/// maxPackets=1
	/// </para>
	/// <para>Case Sensitive</para>
	/// <para>Rules:</para>
	/// <para>The following rules apply when using Diffusion properties,and will always be applied.</para>
	/// <para>1. Tabs should not be used in property values.</para>
	/// <para>2. If tabs are used within properties the behaviour is undefined.</para>
	/// <para>3. Any white space that appears at the start of a line will be removed.</para>
	/// <para>4. White space will be trimed around equal-signs (=, ==, etc.).</para>
	/// <para>5. Blank lines and comment lines will be recognized as comment lines.</para>
	/// <para>6. Escaped characters will be converted when loading properties, and left escaped when storing properties.</para>
	/// </remarks>
	[Serializable]
	public class Properties : System.Collections.Hashtable
	{
		/// <summary>
		/// Comment lines that precede a key are stored against that key. Store does not write them
		/// back.
		/// </summary>
		private readonly Dictionary<string, string> theComments = new Dictionary<string, string>();

		public Properties()
		{
		}

		protected Properties(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public Properties(IDictionary p) : base(p)
		{
		}

		/// <summary>
		/// Reads in sections of properties from an old Windows INI-style file.
		/// </summary>
		/// <param name="stream">Properties stream.</param>
		/// <exception cref="ArgumentException"><paramref name="stream"/> is null or is not readable.</exception>
		/// <exception cref="IOException">There was a problem opening or reading from the stream.</exception>
		public void Load(Stream stream)
		{
			Load(this, stream);
		}

		/// <summary>
		/// Reads in sections of properties from a text reader.
		/// </summary>
		/// <param name="textReader">Properties reader.</param>
		public void Load(TextReader textReader)
		{
			Load(this, textReader);
		}

		/// <summary>
		/// Reads in sections of properties from a stream into a dictionary.
		/// </summary>
		/// <param name="dictionary">The dictionary to fill.</param>
		/// <param name="stream">Properties stream.</param>
		public void Load(IDictionary dictionary, Stream stream)
		{
			// Disposing the reader also closes the caller's stream.
			using(StreamReader reader = new StreamReader(stream))
			{
				Load(dictionary, reader);
			}
		}

		/// <summary>
		/// Reads in sections of properties from a text reader into a dictionary.
		/// </summary>
		/// <param name="dictionary">The dictionary to fill.</param>
		/// <param name="reader">Properties reader.</param>
		public void Load(IDictionary dictionary, TextReader reader)
		{
			string lastKey = null;
			string theKeyValue = null;
			bool spanLines=false;
            StringBuilder thisComment = new StringBuilder();    // Add comments as they arrive.

			for(string theLine; (theLine = reader.ReadLine()) != null;)
			{
				// remove any leading white space
				theLine = RemoveLeadingWhiteSpace(theLine);

				// An all-whitespace line comes back empty and is skipped.
				if(!(theLine == null || theLine.Length == 0))
				{
					// Comment detection runs before the continuation check, so a '#' or '!' line
					// inside a continued value is taken as a comment.
					if(COMMENTS.IndexOf(theLine[0]) == -1)
					{
						if(spanLines == false)
						{
							// split the line into its key and value parts
                            string[] keypair = SplitLine(theLine);

                            if (keypair == null)
                                continue;

							lastKey = keypair[0];
							theKeyValue = keypair[1];
							// if the value ends in '\' then it continues onto the next line before
							// you get to that key
							if(theKeyValue != null && EndsWithContinuation(theKeyValue))
							{
								theKeyValue = theKeyValue.Substring(0, theKeyValue.Length - 1);
								spanLines = true;
							}
							else
							{
								// set the property 
								dictionary[lastKey] = Utils.ConvertEscapedCharacters(theKeyValue);
							}
						}
						else
						{
							if(EndsWithContinuation(theLine))
							{
								theKeyValue += theLine.Substring(0, theLine.Length - 1);
							}
							else
							{
								theKeyValue += theLine;
								spanLines = false;
								// set the property
								dictionary[lastKey] = Utils.ConvertEscapedCharacters(theKeyValue);
							}
						}
                        // Collected comment text is attached to the key on the line just read,
                        // then cleared.
                        if (thisComment.ToString() != "")
                        {
                            theComments[lastKey] = thisComment.ToString();
                            thisComment.Remove(0, thisComment.Length);
                        }
					}
                    // Need to add comments into properties too!
                    else if (theLine != "")
                    {
                        // Every '#' is removed but '!' is kept. Consecutive comment lines are
                        // joined with no separator.
                        thisComment.Append(RemoveLeadingWhiteSpace(theLine.Replace("#", "")));
                    }
				}
			}
		}

		/// <summary>
		/// Removes any leading whilte space from a line
		/// </summary>
		/// <param name="line">The line to be process</param>
		/// <returns>The string with any leading white space removed</returns>
		private static string RemoveLeadingWhiteSpace(string line)
		{
			string clean = null;
			if(line != null)
			{
				clean = string.Empty;
				for(int i = 0; i < line.Length; ++i)
				{
					if(WHITESPACE.IndexOf(line[i]) == -1)
					{
						clean = line.Substring(i);
						break;
					}
				}
			}
			return clean;
		}

		/// <summary>
		/// Returns true if the text ends with an unescaped backslash, marking a line continuation.
		/// </summary>
		private static bool EndsWithContinuation(string value)
		{
			int count = 0;
			for(int i = value.Length - 1; i >= 0 && value[i] == '\\'; --i)
			{
				++count;
			}
			return count % 2 == 1;
		}

		/// <summary>
		/// Splits a line separated by white space and/or an equal sign into an array of strings.
		/// </summary>
		/// <returns>An array of strings where the first one is the key and the last one is the value, the
		/// value is null if there is no separator.</returns>
		private static string[] SplitLine(string line)
		{
			string key = line;
			string val;
			int i = 0;
			for(int n = line.Length; i < n; ++i)
			{
				if(WHITESPACE_WITH_SEPARATORS.IndexOf(line[i]) != -1)
				{
					char preceding = i > 0 ? line[i - 1] : '\0';
					if(preceding.Equals('\\'))
					{
						line = line.Remove(i - 1, 1);
						--n;
						--i;
						continue;
					}
					else
					{
						key = line.Substring(0, i);
						break;
					}
				}
			}

			// increment the key pointer to the next char after a key
			// (skipping white space+ , separator char, white space*)
			++i;

			// With no separator, the key is the whole line and the value is null. A separator as
			// the last char gives an empty value.
			if(i > line.Length)
			{
				val = null;
			}
			else if(i == line.Length)
			{
				val = string.Empty;
			}
			else
			{
				val = line.Substring(i);
				// remove any white space at the start of the value
				val = RemoveLeadingWhiteSpace(val);
			}

			// if the first char is a separtor, remove it and any white space that might follow it
			if(val != null && val.Length > 0 && SEPARATORS.IndexOf(val[0]) != -1)
			{
				val = val.Substring(1);
				val = RemoveLeadingWhiteSpace(val);
			}
			return new string[] { key,  val };
		}

        /// <summary>
		/// Searches the property set for a property with a given key.
		/// </summary>
		/// <param name="key">The requested key.</param>
		/// <returns>The property value for this key, or null if it's not defined.</returns>
		public string GetProperty(string key) 
		{
			//Check the properties object.
            
			return this[key] as string;
		}

		/// <summary>
		/// Searches the property set for a property with a given key.
		/// </summary>
		/// <param name="key">The requested key.</param>
		/// <param name="def">The default value to return if the requested key is not found.</param>
		/// <returns>The property value for this key, or <paramref name="def"/> if it's not defined.</returns>
		public string GetProperty(string key, string def) 
		{
			string result = this[key] as string;
			if(result == null)
			{
				result = def;
			}
			return result;
		}

		/// <summary>
		/// Prints the set of properties to the given Stream, e.g. the console Out stream.
		/// </summary>
		/// <param name="stream">The Stream to write the set of properties to.</param>
		public void List(Stream stream) 
		{
			// Disposing the writer closes the given stream.
			using(StreamWriter writer = new StreamWriter(stream))
			{
				foreach(DictionaryEntry entry in this)
				{
					writer.WriteLine(entry.Key + "=" + entry.Value);
				}
			}
		}
        

		/// <summary>
		/// Sets a value for a given key.
		/// </summary>
		/// <param name="key">The key to insert.</param>
		/// <param name="theValue">The value of this key.</param>
		public void SetProperty(string key, string theValue)
		{
			this[key] = theValue;
		}

		/// <summary>
		/// Stores the set of properties to a stream.
		/// </summary>
		/// <param name="stream">The stream to write to.</param>
        /// <param name="header">The file header.</param>
		public void Store(Stream stream, string header) 
		{
			// The header is written as a comment and backslashes are escaped, so Load reads the
			// same values back. Order follows Hashtable enumeration, and the stream is closed on
			// return.
			using(StreamWriter writer = new StreamWriter(stream))
			{
				if(!(header == null || header.Length == 0))
				{
					writer.WriteLine("#" + header);
				}

				foreach(DictionaryEntry entry in this)
				{
					writer.WriteLine(entry.Key + "=" + Convert.ToString(entry.Value).Replace("\\", "\\\\"));
				}
			}
		}


		public override object this[object key]
		{
			get
			{
				return base[key as string];
			}
			set
			{
				base[key as string] = value as string;
			}
		}

		public override void Remove(object key)
		{
			base.Remove(key as string);
		}

		public override void Add(object key, object value)
		{
			base.Add(key as string, value as string);
		}
        

		const string COMMENTS = "#!";
		const string SEPARATORS = ":=";
		const string WHITESPACE = " \t\r\n";
		const string WHITESPACE_WITH_SEPARATORS = " \t\r\n:=";
	}
}
