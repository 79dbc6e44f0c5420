using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.PropertyHandler
{
  // This class is used to represent a standard, modern
  // Java-style Properties file, which is closer to INI
  // file structure than the Win format used in the
  // DiffusionProperties class in code.
  //
  // A Properties object is a Hashtable where the keys
  // and values must be Strings, think of name=value pairs.
  public class JavaProperties : Hashtable
  {
    /// <summary>
    /// GetProperty consults this table when a key is missing here. A chain of tables is followed to
    /// its end.
    /// </summary>
    protected JavaProperties defaults;


    public JavaProperties() : this(null)
    {
    }
    
    public JavaProperties(JavaProperties defaults)
    {
      this.defaults = defaults;
    }
    
    //---------------
    // LOAD FROM STREAM
    //---------------
  
    //
    // Used by Load to buffer input lines.
    // This extension allows grows the buffer
    // if needed to accommodate
    // arbitrarily long property lines.
    // The normal BufferedReader class cannot do this.
    protected class LineReader
    {
      /// <summary>
      /// The line buffer doubles whenever it fills. Input is read in 8192-char blocks.
      /// </summary>
      public char[] lineBuffer = new char[1024]; 
      private readonly char[] inBuf = new char[8192]; 
      private int inLimit = 0; 
      private int inOff = 0;

      private readonly StreamReader reader;

      public LineReader(Stream stream)
      {
        reader = new StreamReader(stream);
      }

      //
      // Reads in next logical line into lineBuffer.
      // Returns number of significant characters.
      public int ReadLine()
      {
          // Returns the length of the next logical line, with continuations joined, or -1 at end
          // of stream when only blank or comment text remains.
          int len = 0; 
          bool skipWhiteSpace = true;
          bool isCommentLine = false;
          bool isNewLine = true;
          bool appendedLineBegin = false;
          bool precedingBackslash = false;
          bool skipLF = false;

          while (true) 
          {
            if (inOff >= inLimit)
            {
              inLimit = reader.ReadBlock(inBuf, 0, inBuf.Length);
              inOff = 0;
              if (inLimit <= 0) 
              {
                if (len == 0 || isCommentLine)
                {
                  return -1; 
                }
                return len;
              }
            }
            char c = inBuf[inOff++]; 
            // After a continuation that ended in '\r', a following '\n' is part of the same line
            // break and is dropped.
            if (skipLF) 
            {
              skipLF = false;
              if (c == '\n') 
              {
                continue;
              }
            }
            if (skipWhiteSpace) 
            {
              if (c == ' ' || c == '\t' || c == '\f')
                continue; 

              // Blank lines are skipped only before a line starts. Right after a continuation, an
              // empty line ends the logical line instead.
              if (!appendedLineBegin && (c == '\r' || c == '\n'))
                continue;

              skipWhiteSpace = false;
              appendedLineBegin = false;
            }
            if (isNewLine) 
            {
              isNewLine = false; 
              // '#' or '!' marks a comment only as the first non-blank char of a logical line.
              // Inside a continuation line it is data.
              if (c == '#' || c == '!')
              {
                isCommentLine = true;
                continue;
              }
            }
          
            if (c != '\n' && c != '\r') 
            {
              lineBuffer[len++] = c;
              if (len == lineBuffer.Length)
              {
                // If doubling overflows int, the new size is capped at Int32.MaxValue.
                int newLength = lineBuffer.Length * 2;
                if (newLength < 0) 
                {
                  newLength = Int32.MaxValue;
                }
                char[] buf = new char[newLength];
                Array.Copy(lineBuffer, buf, lineBuffer.Length);
                lineBuffer = buf;
              }
              // flip the preceding backslash flag
              if (c == '\\')
                precedingBackslash = !precedingBackslash;
              else
                precedingBackslash = false;
            }
            else 
            {
              // reached EOL
              if (isCommentLine || len == 0)
              {
                isCommentLine = false;
                isNewLine = true;
                skipWhiteSpace = true;
                len = 0;
                continue;
              }
              // The next block is read here so that a line ending at end of stream is returned
              // without treating it as continued.
              if (inOff >= inLimit)
              {
                inLimit = reader.ReadBlock(inBuf, 0, inBuf.Length);
                inOff = 0;
                if (inLimit <= 0)
                {
                  return len; 
                }
              }
              if (precedingBackslash)
              {
                // Drops the trailing backslash so it does not end up in the joined value.
                len -= 1;
                //skip the leading whitespace characters in following line
                skipWhiteSpace = true;
                appendedLineBegin = true;
                precedingBackslash = false;
                if (c == '\r')
                  skipLF = true;
              }
              else {
                return len;
              }
            }
          }
      } 
    }
  
    // This function can load a properties file from 
    // a plain input stream.
    public void Load(Stream inStream)
    {
        /* Read the next logical line
      	   from the input stream into buf. */
	      char[] convtBuf = new char[1024]; 
	      // For each logical line, the key ends at the first unescaped '=', ':' or whitespace.
	      // Then whitespace and at most one separator are skipped. For example, "a = b" and "a b"
	      // give key "a", value "b", and a bare "a" gives value "".
	      LineReader lr = new LineReader(inStream);

        int linelen;
        while ((linelen = lr.ReadLine()) >= 0) 
        {
          int len = 0; 
          int keyLen;
          int valueStart = linelen;
          char c;

          bool hasSep = false;
          bool precedingBackslash = false;

          while (len < linelen) 
          {
            c = lr.lineBuffer[len];

            if ((c == '=' || c == ':') && !precedingBackslash) 
            {
              valueStart = len + 1;
              hasSep = true;
              break;
            }
            else if ((c == ' ' || c == '\t' || c == '\f') && !precedingBackslash)
            {
              valueStart = len + 1;
              break;
            }
            
            // flip the preceding backslash flag
            if (c == '\\') 
              precedingBackslash = !precedingBackslash;
            else
              precedingBackslash = false;
 
            len++;
          }
          keyLen = len;

          while (valueStart < linelen) 
          {
            c = lr.lineBuffer[valueStart];

            if (c != ' ' && c != '\t' && c != '\f')
            {
                // Only the first separator is consumed. In "a == b" the value is "= b".
                if (!hasSep && (c == '=' || c == ':')) 
                {
                  hasSep = true;
                }
                else
                {
                  break;
                }
            }

            valueStart++;
          }
          string key = LoadConvert(lr.lineBuffer, 0, keyLen, convtBuf);
		      string value = LoadConvert(lr.lineBuffer, valueStart, linelen - valueStart, convtBuf);
          SetProperty(key, value);
        }
    }

    // Converts encoded &#92;uxxxx to unicode chars
    // and changes special saved chars to their original forms
    private string LoadConvert(char[] input, int off, int len, char[] convtBuf)
    {
      // A too-small convtBuf is replaced only locally, so the caller's buffer keeps its size for
      // later lines.
      if (convtBuf.Length < len) 
      {
        int newLen = len * 2;
        if (newLen < 0) 
        {
          newLen = Int32.MaxValue;
        }
        convtBuf = new char[newLen];
      }
      char[] Out = convtBuf; 
      int outLen = 0;
      int end = off + len;

      while (off < end)
      {
        char aChar = input[off++];
        if (aChar == '\\') 
        {
          aChar = input[off++];
          if (aChar == 'u') 
          {
            int value=0;
            for (int i=0; i<4; i++) 
            {
              aChar = input[off++];

              switch (aChar) 
              {
                case '0': case '1': case '2': case '3': case '4':
                case '5': case '6': case '7': case '8': case '9':
                value = (value << 4) + aChar - '0';
                break;
                case 'a': case 'b': case 'c':
                case 'd': case 'e': case 'f':
                value = (value << 4) + 10 + aChar - 'a';
                break;
                case 'A': case 'B': case 'C':
                case 'D': case 'E': case 'F':
                value = (value << 4) + 10 + aChar - 'A';
                break;
                default:
                // Any non-hex character among the four digits fails the whole load with
                // ArgumentException.
                throw new ArgumentException("Malformed \\uxxxx encoding.");
              }
            }
            Out[outLen++] = (char) value;
          }
          else 
          {
            // \t, \r, \n and \f map to control chars. Any other escaped char stands for itself, so
            // "\=" gives "=" and "\\" gives "\".
            if (aChar == 't') 
              aChar = '\t'; 
            else if (aChar == 'r') 
              aChar = '\r'; 
            else if (aChar == 'n') 
              aChar = '\n'; 
            else if (aChar == 'f') 
              aChar = '\f'; 
            
            Out[outLen++] = aChar;
          }
        }
        else 
        {
          Out[outLen++] = aChar;
        }
      }
      return new string(Out, 0, outLen);
    }

    //---------------
    // STORE TO STREAM
    //---------------

    private static readonly char[] hexDigit = {
       '0', '1', '2', '3', '4', '5', '6', '7',
       '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
     };
  
    public void Store(Stream output, string comments)
    {
      // Keys and values reach the writer as ASCII after SaveConvert. Only the comments text and
      // the date line are written unescaped.
      StreamWriter sw = new StreamWriter(output, System.Text.Encoding.GetEncoding(28592));

      if (comments != null)
        sw.WriteLine("#" + comments);
      // The timestamp line starts with '#', so Load skips it as a comment.
      sw.WriteLine("#" + DateTime.Now.ToString());

      // Hashtable order is unspecified, so line order can differ between runs. Entries in the
      // defaults table are not written.
      var enumerator = this.Keys.GetEnumerator();
      string key, val;
      while (enumerator.MoveNext())
      {
        key = enumerator.Current.ToString();
        val = this[key].ToString();
        key = SaveConvert(key, true);

        /* No need to escape embedded and trailing spaces for value, hence
        * pass false to flag.
        */
        val = SaveConvert(val, false);
        sw.WriteLine(key + "=" + val);
      }
      // The writer is flushed but not disposed, so the caller's stream stays open and remains the
      // caller's to close.
      sw.Flush();
    }

    /// <summary>
    /// Keys escape every space so that Load does not end the key early. Values escape only a
    /// leading space, which Load would otherwise skip.
    /// </summary>
    private string SaveConvert(string theString, bool escapeSpace) 
    {
      int len = theString.Length;
      int bufLen = len * 2;
      if (bufLen < 0) 
      {
        bufLen = Int32.MaxValue;
      }
      System.Text.StringBuilder outBuffer = new System.Text.StringBuilder(bufLen); 

      for(int x=0; x<len; x++) 
      {
        char aChar = theString[x];

        // Handle common case first, selecting largest block that
        // avoids the specials below
        if ((aChar > 61) && (aChar < 127)) 
        {
          if (aChar == '\\') 
          {
            outBuffer.Append('\\'); outBuffer.Append('\\');
            continue;
          }
          outBuffer.Append(aChar);
          continue;
        }
        switch(aChar) 
        {
          case ' ':
          if (x == 0 || escapeSpace) 
            outBuffer.Append('\\');

          outBuffer.Append(' ');
          break;
          case '\t':
          outBuffer.Append('\\'); outBuffer.Append('t');
          break;
          case '\n':
          outBuffer.Append('\\'); outBuffer.Append('n');
          break;
          case '\r':
          outBuffer.Append('\\'); outBuffer.Append('r');
          break;
          case '\f':
          outBuffer.Append('\\'); outBuffer.Append('f');
          break;
          case '=': // Fall through
          case ':': // Fall through
          case '#': // Fall through
          case '!':
          outBuffer.Append('\\'); outBuffer.Append(aChar);
          break;
          default:
          if (aChar < 0x0020 || aChar > 0x007e) 
          {
            outBuffer.Append('\\');
            outBuffer.Append('u');
            outBuffer.Append(ToHex((aChar >> 12) & 0xF));
            outBuffer.Append(ToHex((aChar >>  8) & 0xF));
            outBuffer.Append(ToHex((aChar >>  4) & 0xF));
            outBuffer.Append(ToHex( aChar        & 0xF));
          }
          else 
          {
            outBuffer.Append(aChar);
          }
          break;
        }
      }
      return outBuffer.ToString();
    }

    private static char ToHex(int nibble)
    {
      return hexDigit[(nibble & 0xF)];
    }

    //---------------
    // GET SET PROPERTY
    //---------------

    // Looks up property starting with the specified key in this property table
    // and delegate to the defaults table if not found in the base table
    public string GetProperty(string key) 
    {
      // The stored object's ToString is returned. If the key is missing here, the lookup falls
      // through to defaults.
      Object oval = this[key];
      
      if (oval != null)
      {
        return oval.ToString();
      }
      else if (defaults != null)
      {
        return defaults.GetProperty(key);
      }
      else
      {
        return null;
      }
    }
    
    public string GetProperty(string key, string defaultValue) 
    {
      string val = GetProperty(key);
      return (val == null) ? defaultValue : val;
    }

    /// <summary>
    /// Returns the previous value, or null if the key was new.
    /// </summary>
    public Object SetProperty(string key, string newValue) 
    {
        Object oldValue = this[key];
        this[key] = newValue;
        return oldValue;
    }

    public IEnumerator PropertyNames() 
    {
      Hashtable h = null;    
      // Creates a temporary hashtable for quick reference...

      // If there are default properties, layer the diffusion properties over them
      if (defaults != null) 
      {
        // This copies only the defaults table's own entries; defaults of defaults are not
        // followed.
        h = new Hashtable(defaults);
        var enumerator = this.Keys.GetEnumerator();
        string key;
        while(enumerator.MoveNext()) 
        {
          key = (string) enumerator.Current;
          h[key] = this[key];
        }
      }
      else
      {
        h = new Hashtable(this);
      }

      // and then return all the property names in the Dictionary
      /* h.Keys will be a HashtableKeyCollection, which exposes
      * an enumerator interface
      */
      return h.Keys.GetEnumerator();
    }

  }
}
