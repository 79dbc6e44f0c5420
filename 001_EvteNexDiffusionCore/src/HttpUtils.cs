/*
 * Reads CRLF-terminated HTTP header lines from a ByteBuffer, taking one byte per character.
 * ReadHttpHeader returns a single line. ReadHttpHeaders collects lines up to the blank line that
 * ends the header block. Both reject lines over 128 characters and a carriage return that is not
 * followed by a line feed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// Static utility methods for HTTP communication
    /// </summary>
    public static class HttpUtils
    {
        /// <summary>
        /// The carriage return and line feed bytes that end each header line.
        /// </summary>
        public static byte[] crlf = new byte[] { 13, 10 };

        /// <summary>
        /// Read a single HTTP header line from the specified buffer
        /// </summary>
        /// <param name="buffer">The buffer containing the data to process</param>
        /// <returns>The header line</returns>
        public static string ReadHttpHeader(ByteBuffer buffer)
        {
            StringBuilder result = new StringBuilder();
            // A value of -1 from Get is treated as end of data and reported as an unexpected EOF
            // instead of ending the line.
            int ch = buffer.Get();
            while (ch != '\r')
            {
                if (ch == -1)
                {
                    throw new DiffusionAPIException("Unexpected EOF");
                }
                result.Append((char)ch);
                ch = buffer.Get();
                // The check runs after appending, so a 128-character line passes and the 129th
                // character throws.
                if (result.Length > 128)
                {
                    throw new DiffusionAPIException("HTTP header is too long: " + result);
                }
            }
            // A line ends only at a CR that is immediately followed by LF; any other byte after
            // the CR throws.
            if (buffer.Get() != '\n')
            {
                throw new DiffusionAPIException("Missing CRLF");
            }
            return result.ToString();
        }

        /// <summary>
        /// Read a number of HTTP headers from the specified buffer
        /// </summary>
        /// <param name="buffer">The buffer containing the data to process</param>
        /// <returns>List of headers</returns>
        public static List<String> ReadHttpHeaders(ByteBuffer buffer)
        {
            List<String> headers = null;
            while (headers == null)
            {
                try
                {
                    // Exceptions from the inner reader reach the caller unchanged.
                    headers = InternalReadHttpHeaders(buffer);
                }
                catch (Exception)
                {
                    throw;
                }
                if (headers == null)
                {
                    buffer.Position = buffer.Limit;
                    buffer.Limit =  buffer.Capacity;
                }
            }
            return headers;
        }
        private static List<string> InternalReadHttpHeaders(ByteBuffer buffer)
        {
            StringBuilder currentHeader = new StringBuilder();
            List<string> result = new List<string>();
            // Characters accumulate until CRLF. Each nonempty line is added to the result, and an
            // empty line ends the block.
            while (buffer.HasRemaining)
            {
                int ch = buffer.Get();
                if (ch == '\r')
                {
                    // A CR as the last available byte stops the scan, which leads to the
                    // incomplete-headers exception below.
                    if (!buffer.HasRemaining)
                    {
                        break;
                    }
                    ch = buffer.Get();
                    if (ch != '\n')
                    {
                        throw new DiffusionConnectionException("Missing CRLF.");
                    }
                    if (currentHeader.Length == 0)
                    {
                        // The buffer is compacted and flipped before the headers collected so far
                        // are returned.
                        buffer.Compact();
                        buffer.Flip();
                        return result;
                    }
                    result.Add(currentHeader.ToString());
                    currentHeader = new StringBuilder();
                }
                else
                {
                    currentHeader.Append((char)ch);
                    if (currentHeader.Length > 128)
                    {
                        throw new DiffusionConnectionException("HTTP header is too long: " + currentHeader);
                    }
                }
            }
            // Reached when the data runs out before the blank line, so a partial header block is
            // never returned.
            throw new DiffusionConnectionException("Could not read all HTTP headers.");
        }
    }
}
