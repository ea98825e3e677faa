/*
 * Gathers bytes into an array that grows on demand, and keeps the count of valid leading bytes
 * apart from the capacity. Appends copy into the tail and advance the count, and Expand
 * reallocates when the data won't fit. Clear and the Length setter move only the count and leave
 * the bytes in place; ToArray copies out just the valid part.
 */
using System;

namespace ObreLin.Utilities
{
    /// <summary>A dynamically expanding buffer for {@code byte}s.</summary>
    public class ByteArrayBuffer
    {
        /// <summary>
        /// Number of valid bytes at the start of Buffer, kept between 0 and Buffer.Length.
        /// </summary>
        int mLength;

        /// <summary>Gets the underlying buffer.</summary>
        public byte[] Buffer { get; private set; }

        /// <summary>How much has been buffered.</summary>
        public int Length
        {
            get { return mLength; }
            set
            {
                // Extending within the capacity exposes whatever bytes are still in the array past
                // the old length.
                if (value < 0 || value > this.Buffer.Length)
                    throw new IndexOutOfRangeException();
                this.mLength = value;
            }
        }

        /// <summary>Creates a new instancs of ByteArrayBuffer object.</summary>
        /// <param name="capacity">Initial capacity of buffer</param>
        public ByteArrayBuffer(int capacity)
        {
            if (capacity < 0) throw new ArgumentException("Buffer capacity may not be negative");
            // A capacity of zero is allowed; the first append grows the array.
            this.Buffer = new byte[capacity];
        }

        private void Expand(int newlen)
        {
            // Grows to twice the capacity or the needed length, whichever is larger: capacity 10
            // holding 9 bytes, appending 2 needs 11 and gets 20; capacity 0 needing 1 gets 1.
            byte[] newbuffer = new byte[Math.Max(this.Buffer.Length << 1, newlen)];
            // Copies only the valid bytes, and the old array is replaced, so a reference to Buffer
            // taken earlier misses later appends.
            System.Array.Copy(this.Buffer, 0, newbuffer, 0, this.mLength);
            this.Buffer = newbuffer;
        }

        public void Append(byte[] bytes, int offset, int len)
        {
            if (bytes == null)
            {
                // A null source is ignored without error.
                return;
            }
            // The (offset + len) < 0 test catches int overflow. With bytes of length 8, offset 6
            // and len 3, the end is 9, which is past 8, so this throws.
            if (offset < 0 || offset > bytes.Length || len < 0 || (offset + len) < 0 || (offset + len) > bytes.Length)
            {
                throw new IndexOutOfRangeException();
            }
            if (len == 0)
            {
                return;
            }
            int newlen = this.mLength + len;
            if (newlen > this.Buffer.Length)
            {
                this.Expand(newlen);
            }
            System.Array.Copy(bytes, offset, this.Buffer, this.mLength, len);
            this.mLength = newlen;
        }

        public void Append(int b)
        {
            int newlen = this.mLength + 1;
            if (newlen > this.Buffer.Length)
            {
                this.Expand(newlen);
            }
            // Keeps only the low 8 bits, e.g. 0x1FF is stored as 0xFF.
            this.Buffer[this.mLength] = (byte)b;
            this.mLength = newlen;
        }

        public void Clear()
        {
            // Capacity and the old contents stay, ready for reuse.
            this.mLength = 0;
        }

        public byte[] ToArray()
        {
            // Always a new array, empty when nothing is buffered, so it does not share storage
            // with Buffer.
            byte[] b = new byte[this.mLength];
            if (this.mLength > 0)
            {
                System.Array.Copy(this.Buffer, 0, b, 0, this.mLength);
            }
            return b;
        }

        public int ByteAt(int i)
        {
            return this.Buffer[i];
        }

        /// <summary>Size of buffer.</summary>
        public int Capacity
        {
            get { return this.Buffer.Length; }
        }

        /// <summary>Whether buffer is empty.</summary>
        public bool IsEmpty
        {
            get { return mLength == 0; }
        }

        /// <summary>Whether buffer is full.</summary>
        public bool IsFull
        {
            // When full, the next append of any length above zero reallocates.
            get { return mLength == Buffer.Length; }
        }

        public bool IsFilled(byte value)
        {
            // Checks only the valid range, not the spare capacity.
            return Utils.IsFilled<byte>(Buffer, value, 0, mLength);
        }

        public override string ToString()
        {
            return $"{{Len={mLength}, Cap={Capacity}}}";
        }

        public string ToDump()
        {
            return $"{{Len={mLength}, Bytes={ByteUtils.ToHexString(Buffer, 0, mLength, "-", "[", "]")}}}";
        }
    }

}
