/*
 * Stores bytes in a fixed-size circular array, with a write index advanced by SetValue and a read
 * index advanced by the consuming methods; both wrap by modulo, and equal indices mean the buffer
 * is empty. Callers peek ahead with the indexer or GetByOffset and consume with Search,
 * IncReadIndex, Flush or Read.
 */
using System;
using System.Linq;
using System.Text;

namespace PppNet
{
    public class RingBuffer
    {
        int bufferSize;
        byte[] data;

        volatile int readIndex;
        volatile int writeIndex;

        public int WriteIndex
        {
            get { return writeIndex; }
        }

        public int ReadIndex
        {
            get { return readIndex; }
            set { readIndex = RingBufFix(value); }
        }

        public RingBuffer(int bufferSize)
        {
            this.bufferSize = bufferSize;
            data = new byte[bufferSize];
        }

        /// <summary>
        /// Wraps an index into range by modulo, e.g. size 8 and index 9 give 1; a negative index
        /// stays negative.
        /// </summary>
        public int RingBufFix(int index)
        {
            return index % bufferSize;
        }

        public byte this[int index]
        {
            get { return data[RingBufFix(index)]; }
        }

        public void SetValue(byte val)
        {
            SetValue(val, true);
        }

        /// <summary>
        /// With increment false the byte is written at writeIndex but not committed, so the next
        /// write overwrites it.
        /// </summary>
        public void SetValue(byte val, bool increment)
        {
            data[writeIndex] = val;

            if (increment)
                this.writeIndex = RingBufFix(writeIndex + 1);
        }

        public char GetByOffset(int offset)
        {
            // Masking out 0x20 clears bit 5, so ASCII 'a' and 'A' both yield 'A'.
            if (offset == 0)
                return (char)(data[readIndex] & ~0x20);
            else
                return (char)(data[RingBufFix(readIndex + offset)] & ~0x20);
        }

        public void Search(Predicate<byte> comparison)
        {
            // Skips bytes while the predicate holds, stopping at the first non-matching byte,
            // which stays unread, or when the buffer is empty.
            while (readIndex != writeIndex)
            {
                if (!comparison(data[readIndex]))
                    break;

                readIndex = RingBufFix(readIndex + 1);
            }
        }

        public void IncReadIndex(int by)
        {
            readIndex = RingBufFix(readIndex + by);
        }

        public void Flush()
        {
            readIndex = writeIndex;
        }

        public int BytesInBuffer
        {
            get
            {
                // After a wrap writeIndex is below readIndex; e.g. size 8, write 2, read 6 gives
                // -4 + 8 = 4 bytes.
                int len = writeIndex - readIndex;
                if (len < 0)
                    len += bufferSize;
                return len;
            }
        }

        public string Read(bool replace0withSpace)
        {
            if (readIndex == writeIndex)
                return String.Empty;

            StringBuilder sb = new StringBuilder();

            // When the data wraps, bytes run from readIndex to the array end and then from 0 up to
            // writeIndex.
            if (writeIndex < readIndex)
            {
                while (readIndex < bufferSize)
                {
                    byte b = data[readIndex];
                    if (replace0withSpace && b == 0x00) b = (byte)' ';
                    sb.Append((char)b);
                    readIndex++;
                }
                readIndex = 0;
            }
            while (readIndex < writeIndex)
            {
                byte b = data[readIndex];
                if (replace0withSpace && b == 0x00) b = (byte)' ';
                sb.Append((char)b);
                readIndex++;
            }
            return sb.ToString();
        }
    }
}
