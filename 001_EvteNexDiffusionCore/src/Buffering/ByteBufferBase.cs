using System;
using System.Text;

namespace EvteNex.DiffusionCore.Buffering
{
    /// <summary>
    /// A buffer of bytes read and written at a position, up to a limit, in the manner of a network
    /// buffer. Writes that pass the limit move it on and grow the buffer as needed, so the bytes up
    /// to the limit are always the bytes written; reads past the limit throw a
    /// <see cref="BufferUnderflowException"/>. Numbers are in network (big-endian) order and text
    /// is UTF-8 with no length prefix. Every overload of Put stands in this one class, so a byte is
    /// always written as one byte.
    /// </summary>
    public class ByteBufferBase
    {
        protected byte[] theBuffer;
        private int thePosition;
        private int theLimit;

        protected ByteBufferBase(byte[] buffer, int limit)
        {
            theBuffer = buffer;
            theLimit = limit;
        }

        /// <summary>
        /// The next index read or written, anywhere within the capacity.
        /// </summary>
        public int Position
        {
            get { return thePosition; }
            set
            {
                if (value < 0 || value > theBuffer.Length)
                {
                    throw new ArgumentOutOfRangeException("value", "Position " + value + " is outside the buffer");
                }
                thePosition = value;
            }
        }

        /// <summary>
        /// The end of the bytes held; setting it past the capacity grows the buffer.
        /// </summary>
        public int Limit
        {
            get { return theLimit; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value", "Limit " + value + " is negative");
                }
                EnsureCapacity(value);
                theLimit = value;
                if (thePosition > value)
                {
                    thePosition = value;
                }
            }
        }

        public int Capacity
        {
            get { return theBuffer.Length; }
        }

        public int Remaining
        {
            get { return Math.Max(0, theLimit - thePosition); }
        }

        /// <summary>
        /// The number of bytes held, which is the limit.
        /// </summary>
        public int Length
        {
            get { return theLimit; }
        }

        public bool HasRemaining
        {
            get { return thePosition < theLimit; }
        }

        /// <summary>
        /// A copy of the bytes from the start up to the limit: exactly what was written.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                var bytes = new byte[theLimit];
                Buffer.BlockCopy(theBuffer, 0, bytes, 0, theLimit);
                return bytes;
            }
        }

        public byte this[int index]
        {
            get { return Get(index); }
            set { Put(index, value); }
        }

        public byte Get()
        {
            CheckRead(thePosition, 1);
            return theBuffer[thePosition++];
        }

        public byte Get(int index)
        {
            CheckRead(index, 1);
            return theBuffer[index];
        }

        /// <summary>
        /// Fills the destination from the position.
        /// </summary>
        public void Get(byte[] destination)
        {
            Get(destination, 0, destination.Length);
        }

        public void Get(byte[] destination, int offset, int length)
        {
            CheckRead(thePosition, length);
            Buffer.BlockCopy(theBuffer, thePosition, destination, offset, length);
            thePosition += length;
        }

        public void Put(byte value)
        {
            Reserve(1);
            theBuffer[thePosition++] = value;
        }

        public void Put(int index, byte value)
        {
            EnsureWrite(index, 1);
            theBuffer[index] = value;
        }

        public void Put(byte[] source)
        {
            Put(source, 0, source.Length);
        }

        /// <summary>
        /// Writes the bytes at the position, moving the position past them only when
        /// <paramref name="movePosition"/> is set; otherwise the bytes written are left to be read
        /// from the position.
        /// </summary>
        public void Put(byte[] source, bool movePosition)
        {
            Put(source, 0, source.Length, movePosition);
        }

        public void Put(byte[] source, int offset, int length)
        {
            Reserve(length);
            Buffer.BlockCopy(source, offset, theBuffer, thePosition, length);
            thePosition += length;
        }

        public void Put(byte[] source, int offset, int length, bool movePosition)
        {
            int start = thePosition;
            Put(source, offset, length);
            if (!movePosition)
            {
                thePosition = start;
            }
        }

        /// <summary>
        /// Copies the source's remaining bytes, moving both positions on.
        /// </summary>
        public void Put(ByteBufferBase source)
        {
            int length = source.Remaining;
            Put(source.theBuffer, source.thePosition, length);
            source.thePosition += length;
        }

        public void Put(short value)
        {
            PutNumber(value, 2);
        }

        public void Put(int value)
        {
            PutNumber(value, 4);
        }

        public void Put(long value)
        {
            PutNumber(value, 8);
        }

        public void Put(int index, sbyte value)
        {
            Put(index, (byte)value);
        }

        public void Put(int index, short value)
        {
            PutNumber(index, value, 2);
        }

        public void Put(int index, int value)
        {
            PutNumber(index, value, 4);
        }

        public void Put(int index, long value)
        {
            PutNumber(index, value, 8);
        }

        /// <summary>
        /// Writes the UTF-8 bytes of the text, with no length prefix.
        /// </summary>
        public void PutUTF(string value)
        {
            Put(Encoding.UTF8.GetBytes(value));
        }

        public short GetInt16()
        {
            return (short)GetNumber(2);
        }

        public short GetInt16(int index)
        {
            return (short)GetNumber(index, 2);
        }

        public int GetInt32()
        {
            return (int)GetNumber(4);
        }

        public int GetInt32(int index)
        {
            return (int)GetNumber(index, 4);
        }

        public long GetInt64()
        {
            return GetNumber(8);
        }

        /// <summary>
        /// Writes the number at the position and moves the position past it.
        /// </summary>
        private void PutNumber(long value, int size)
        {
            PutNumber(thePosition, value, size);
            thePosition += size;
        }

        private void PutNumber(int index, long value, int size)
        {
            EnsureWrite(index, size);
            for (int i = size - 1; i >= 0; i--)
            {
                theBuffer[index + i] = (byte)value;
                value >>= 8;
            }
        }

        /// <summary>
        /// Reads the number at the position and moves the position past it.
        /// </summary>
        private long GetNumber(int size)
        {
            long value = GetNumber(thePosition, size);
            thePosition += size;
            return value;
        }

        private long GetNumber(int index, int size)
        {
            CheckRead(index, size);
            long value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | theBuffer[index + i];
            }
            return value;
        }

        /// <summary>
        /// Ends what was written: the limit becomes the position and the position goes to the start.
        /// </summary>
        public void Flip()
        {
            theLimit = thePosition;
            thePosition = 0;
        }

        public void Rewind()
        {
            thePosition = 0;
        }

        public void Clear()
        {
            thePosition = 0;
            theLimit = theBuffer.Length;
        }

        /// <summary>
        /// Moves the unread bytes to the start; the position follows them and the limit opens to
        /// the capacity, ready for more writes.
        /// </summary>
        public void Compact()
        {
            int remaining = Remaining;
            Buffer.BlockCopy(theBuffer, thePosition, theBuffer, 0, remaining);
            thePosition = remaining;
            theLimit = theBuffer.Length;
        }

        /// <summary>
        /// A new buffer holding the bytes from the position to the limit.
        /// </summary>
        public ByteBuffer GetRemainder()
        {
            var remainder = new byte[Remaining];
            Buffer.BlockCopy(theBuffer, thePosition, remainder, 0, remainder.Length);
            return new ByteBuffer(remainder);
        }

        public string ToHexString()
        {
            return BitConverter.ToString(theBuffer, 0, theLimit).Replace("-", " ");
        }

        public override string ToString()
        {
            return GetType().Name + "[pos=" + thePosition + " lim=" + theLimit + " cap=" + theBuffer.Length + "]";
        }

        protected void CheckRead(int index, int length)
        {
            if (index < 0 || length < 0 || index + length > theLimit)
            {
                throw new BufferUnderflowException(
                    string.Format("Cannot read {0} bytes at {1}: the limit is {2}", length, index, theLimit));
            }
        }

        /// <summary>
        /// Makes room for a write at the position.
        /// </summary>
        protected void Reserve(int length)
        {
            EnsureWrite(thePosition, length);
        }

        protected void EnsureWrite(int index, int length)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index", "Index " + index + " is negative");
            }
            EnsureCapacity(index + length);
            if (index + length > theLimit)
            {
                theLimit = index + length;
            }
        }

        private void EnsureCapacity(int capacity)
        {
            if (capacity > theBuffer.Length)
            {
                Array.Resize(ref theBuffer, Math.Max(capacity, theBuffer.Length * 2));
            }
        }
    }
}
