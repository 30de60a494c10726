using System;
using System.Text;
using System.Collections.Generic;
using Mono;

namespace Subspace.Net2
{
    [CLSCompliant(false)]
    public class Message : IEnumerable<byte>
    {
        /// <summary>
        /// The byte list is the whole message; every read, write and insert works on it directly,
        /// so offsets are always relative to the current first byte.
        /// </summary>
        private List<byte> body;
        private long timeSent;
        /// <summary>
        /// Messages start marked for encryption; callers clear the flag per message when a packet
        /// must go out in the clear.
        /// </summary>
        private bool encrypt = true;

        public Message()
        {
            body = new List<byte>();
        }

        /// <summary>
        /// Presized with zero bytes so Update* calls can overwrite fixed offsets without pushing
        /// first.
        /// </summary>
        public Message(int size)
        {
            body = new List<byte>(new byte[size]);
        }

        public Message(IEnumerable<byte> content)
        {
            body = new List<byte>(content);
        }

        /// <summary>
        /// Retrieves a certain section of the message
        /// </summary>
        /// <param name="start">start position of the portion to retrieve</param>
        /// <param name="length">number of bytes to copy</param>
        /// <returns>new message with only the contents from the current message within that specific range</returns>
        public Message GetRange(int start, int length)
        {
            // Throws if start or length run past the end, unlike GetFixedBytes, which pads.
            return new Message(body.GetRange(start, length));
        }

        /// <summary>
        /// Copy retaining timeSent
        /// </summary>
        public Message Copy()
        {
            // The byte list is snapshotted to an array, so later edits to either message never
            // affect the other.
            Message m = new Message(body.ToArray());
            // TimeSent is carried over while Encrypt is not; the copy always starts with Encrypt
            // set to true.
            m.timeSent = this.timeSent;

            return m;
        }

        public void Append(IEnumerable<byte> content)
        {
            body.AddRange(content);
        }

        /// <summary>
        /// Erases bytes from the back of the message.
        /// </summary>
        /// <param name="length">number of bytes erased, from back to front</param>
        public void EraseEnd(int length)
        {
            // Asking for more bytes than exist empties the message rather than throwing; a
            // negative length still throws in RemoveRange.
            if (length > body.Count)
            {
                this.Clear();
                return;
            }

            body.RemoveRange(body.Count - length, length);
        }

        /// <summary>
        /// Erases bytes from start of the message
        /// </summary>
        /// <param name="length">number of bytes erased, from start</param>
        public void EraseStart(int length)
        {
            // Same rule as EraseEnd: an over-long length clears the message instead of throwing.
            if (length > body.Count)
            {
                this.Clear();
                return;
            }

            body.RemoveRange(0, length);
        }

        /// <summary>
        /// Erases all content of the message
        /// </summary>
        public void Clear()
        {
            body.Clear();
        }


        // byte, 2byte, 4byte, 8byte


        /// <summary>
        /// Return a byte at a specific index
        /// </summary>
        /// <param name="position">index</param>
        /// <returns>contents of message at index</returns>
        public byte this[int position]
        {
            get { return body[position]; }
            set { body[position] = value; }
        }

        /// <summary>
        /// (UInt16LE) Converts the two bytes at the specified index to a 16 bit signed integer.
        /// </summary>
        /// <returns>16 bit signed integer</returns>
        public Int16 Int16LE(int index)
        {
            // The cast reinterprets the bits, so bytes FF FF read as -1, not as an overflow.
            return (Int16)UInt16LE(index);
        }

        /// <summary>
        /// (UInt16LE) Converts the two bytes at the specified index to a 16 bit unsigned integer.
        /// </summary>
        /// <returns>16 bit unsigned integer.</returns>
        /// <param name="index">index of start</param>
        public ushort UInt16LE(int index)
        {
            // Bytes missing at the end of the message read as zero, so reading past the end
            // returns a partial value rather than throwing.
            return DataConverter.UInt16FromLE(GetFixedBytes(index, 2), 0);
        }

        /// <summary>
        /// (UInt32LE) Converts the four bytes at the specified index to a 32 bit signed integer
        /// </summary>
        /// <returns>32 bit signed integer</returns>
        /// <param name="index">index of start</param>
        public Int32 Int32LE(int index)
        {
            return (Int32)UInt32LE(index);
        }

        /// <summary>
        /// (UInt32LE) Converts the four bytes at the specified index to a 32 bit unsigned integer
        /// </summary>
        /// <returns>32 bit unsigned integer</returns>
        /// <param name="index">index of start</param>
        public uint UInt32LE(int index)
        {
            return DataConverter.UInt32FromLE(GetFixedBytes(index, 4), 0);
        }

        /// <summary>
        /// (UInt64LE) Converts the eight bytes at the specified index to a 64 bit signed integer
        /// </summary>
        /// <returns>64 bit signed integer</returns>
        /// <param name="index">index of start</param>
        public Int64 Int64LE(int index)
        {
            return (Int64)UInt64LE(index);
        }

        /// <summary>
        /// (UInt64LE) Converts the eight bytes at the specified index to a 64 bit unsigned integer
        /// </summary>
        /// <returns>64 bit unsigned integer</returns>
        /// <param name="index">index of start</param>
        public ulong UInt64LE(int index)
        {
            return DataConverter.UInt64FromLE(GetFixedBytes(index, 8), 0);
        }



        /// <summary>
        /// (UInt16BE) Converts the two bytes at the specified index to a 16 bit signed integer.
        /// </summary>
        /// <returns>16 bit signed integer</returns>
        public Int16 Int16BE(int index)
        {
            return (Int16)UInt16BE(index);
        }

        /// <summary>
        /// (UInt16BE) Converts the two bytes at the specified index to a 16 bit unsigned integer.
        /// </summary>
        /// <returns>16 bit unsigned integer.</returns>
        /// <param name="index">index of start</param>
        public ushort UInt16BE(int index)
        {
            return DataConverter.UInt16FromBE(GetFixedBytes(index, 2), 0);
        }

        /// <summary>
        /// (UInt32BE) Converts the four bytes at the specified index to a 32 bit signed integer
        /// </summary>
        /// <returns>32 bit signed integer</returns>
        /// <param name="index">index of start</param>
        public Int32 Int32BE(int index)
        {
            return (Int32)UInt32BE(index);
        }

        /// <summary>
        /// (UInt32BE) Converts the four bytes at the specified index to a 32 bit unsigned integer
        /// </summary>
        /// <returns>32 bit unsigned integer</returns>
        /// <param name="index">index of start</param>
        public uint UInt32BE(int index)
        {
            return DataConverter.UInt32FromBE(GetFixedBytes(index, 4), 0);
        }

        /// <summary>
        /// (UInt64BE) Converts the eight bytes at the specified index to a 64 bit signed integer
        /// </summary>
        /// <returns>64 bit signed integer</returns>
        /// <param name="index">index of start</param>
        public Int64 Int64BE(int index)
        {
            return (Int64)UInt64BE(index);
        }

        /// <summary>
        /// (UInt64BE) Converts the eight bytes at the specified index to a 64 bit unsigned integer
        /// </summary>
        /// <returns>64 bit unsigned integer</returns>
        /// <param name="index">index of start</param>
        public ulong UInt64BE(int index)
        {
            return DataConverter.UInt64FromBE(GetFixedBytes(index, 8), 0);
        }


        
        


        /// <summary>
        /// The length in terms of 4 byte integers
        /// DWord = 4 bytes
        /// </summary>
        public int LengthDWord
        {
            // Integer division drops trailing bytes: 10 bytes give 2 dwords.
            get { return body.Count / 4; }
        }

        /// <summary>
        /// The length in terms of 2 byte integers
        /// Word = 2 bytes
        /// </summary>
        public int LengthWord
        {
            get { return body.Count / 2; }
        }

        /// <summary>
        /// The length of the entire message in bytes.
        /// </summary>
        public int Length
        {
            get { return body.Count; }
        }



        /// <summary>
        /// Gets all bytes from a specified point (relative from the start of the message) towards the end of the message.
        /// </summary>
        /// <returns>The bytes from offset to the end of the message.</returns>
        /// <param name="offset">An offset to start copying from, relative from the start of the message.</param>
        public byte[] GetBytes(int offset)
        {
            return GetBytes(offset, body.Count - offset);
        }


        /// <summary>
        /// Retrieves bytes. Any indices of the retrieved bytes which are 
        /// beyond the end of the packet's length will be filled with zero.
        /// </summary>
        /// <param name="offset">An offset at which to start copying bytes from</param>
        /// <param name="length">The number of bytes to copy from the message</param>
        public byte[] GetFixedBytes(int offset, int length)
        {
            // diff is how many requested bytes lie past the end; for example offset 8, length 4 in
            // a 10 byte message gives diff 2, so 2 real bytes are copied and 2 zeros are appended.
            int diff = length + offset - body.Count;
            if (diff > 0)
            {
                // Only the tail is padded; an offset beyond the end still throws here.
                List<byte> temp = body.GetRange(offset, length - diff);

                for (; diff > 0; diff--)
                {
                    temp.Add(0);
                }

                return temp.ToArray();
            }
            else
            {
                return GetBytes(offset, length);
            }
        }

        /// <summary>
        /// Copies bytes from a specified location within the message.
        /// </summary>
        /// <returns>Copied bytes</returns>
        /// <param name="offset">Location within the message to start copying from. Offset is relative to the start of the message.</param>
        /// <param name="length">How many bytes to copy.</param>
        public byte[] GetBytes(int offset, int length)
        {
            // Over-long requests are clipped to what remains and only warned about on the console,
            // so callers may get fewer bytes than asked for.
            if (length + offset > body.Count)
            {
                length = body.Count - offset;
                Console.WriteLine("WARN: Length requested > Packet");
            }

            return body.GetRange(offset, length).ToArray();
        }


        public string GetString(int offset)
        {
            return this.GetString(offset, body.Count - offset);
        }

        public string GetStringNullTerminated(int offset)
        {
            string s = GetString(offset);
            // A null at position 0 is not treated as a terminator here, but GetString has already
            // cut at the first null, so the result is the same.
            int i = s.IndexOf('\0');
            if (i > 0)
                return s.Substring(0, i);
            else
                return s;
        }

        public string GetString(int offset, int length)
        {
            // Decoding stops at the first null, so every string read from a message is effectively
            // null-terminated even when a length is given.
            UTF8Encoding encoder = new UTF8Encoding();
            string s = encoder.GetString(body.ToArray(), offset, length);
            if (s.Contains("\0"))
                return s.Substring(0, s.IndexOf('\0'));
            else
                return s;
        }


        /// <summary>
        /// Inserts a unsigned 32 bit integer at the beginning of a message.
        /// </summary>
        /// <param name="val">A 32 bit unsigned integer to insert</param>
        public void InsertDWord(uint val)
        {
            // Each insert goes to index 0, so the last byte inserted ends up first; the result is
            // the value in little-endian order ahead of the old content.
            body.Insert(0, (byte)(val >> 24));
            body.Insert(0, (byte)(val >> 16));
            body.Insert(0, (byte)(val >> 8));
            body.Insert(0, (byte)(val));
        }


        /// <summary>
        /// Inserts a 16 bit unsigned integer at the beginning of a message.
        /// </summary>
        /// <param name="val">16 bit unsigned integer to insert</param>
        public void InsertWord(ushort val)
        {
            // Inserted high byte first so the final order at the front is little-endian.
            body.Insert(0, (byte)(val >> 8));
            body.Insert(0, (byte)(val));
        }


        /// <summary>
        /// Inserts a byte at the beginning of a message.
        /// </summary>
        /// <param name="val">byte to insert</param>
        public void InsertByte(byte val)
        {
            body.Insert(0, val);
        }



        /// <summary>
        /// Writes big-endian; the first byte must lie inside the message, and later bytes that
        /// would fall past the end are dropped.
        /// </summary>
        public void UpdateDWordBE(uint val, int index)
        {
            body[index] = (byte)(val >> 24);
            if (index + 1 > body.Count - 1)
                return;
            body[index + 1] = (byte)(val >> 16);
            if (index + 2 > body.Count - 1)
                return;
            body[index + 2] = (byte)(val >> 8);
            if (index + 3 > body.Count - 1)
                return;
            body[index + 3] = (byte)(val);
        }

        /// <summary>
        /// Both bytes must lie inside the message, or ArgumentOutOfRangeException is thrown.
        /// </summary>
        public void UpdateWordBE(ushort val, int index)
        {
            body[index] = (byte)(val >> 8);
            body[index + 1] = (byte)(val);
        }

        public void UpdateWordLE(ushort val, int index)
        {
            body[index] = (byte)(val);
            body[index + 1] = (byte)(val >> 8);
        }



        #region Update LE Int, UInt
        public void UpdateInt32LE(Int32 val, int index)
        {
            this.UpdateUInt32LE((uint)val, index);
        }

        /// <summary>
        /// Bytes that fall past the end are skipped, so a write near the end is truncated rather
        /// than growing the message.
        /// </summary>
        public void UpdateUInt32LE(UInt32 val, int index)
        {
            byte[] bytes = DataConverter.GetBytesLE(val);
            if (index < body.Count)
                body[index] = bytes[0];
            if (index + 1 < body.Count)
                body[index + 1] = bytes[1];
            if (index + 2 < body.Count)
                body[index + 2] = bytes[2];
            if (index + 3 < body.Count)
                body[index + 3] = bytes[3];
        }

        public void UpdateInt16LE(Int16 val, int index)
        {
            this.UpdateUInt16LE((UInt16)val, index);
        }

        /// <summary>
        /// Unlike the 32-bit update, this throws if either byte is outside the message.
        /// </summary>
        public void UpdateUInt16LE(UInt16 val, int index)
        {
            body[index] = (byte)(val);
            body[index + 1] = (byte)(val >> 8);
        }
        #endregion

        public void UpdateByte(byte val, int index)
        {
            body[index] = val;
        }


        /// <summary>
        /// Pushes an Unsigned 32 bit integer value to the back of the message.
        /// </summary>
        /// <param name="val">Unsigned 32 bit integer</param>
        public void PushDWord(uint val)
        {
            // Low byte first, matching the little-endian readers.
            body.Add((byte)(val));
            body.Add((byte)(val >> 8));
            body.Add((byte)(val >> 16));
            body.Add((byte)(val >> 24));
        }


        /// <summary>
        /// Pushes a Unsigned 16 bit integer value to the back of the message.
        /// </summary>
        /// <param name="val">Unsigned 16 bit integer</param>
        public void PushWord(ushort val)
        {
            body.Add((byte)(val));
            body.Add((byte)(val >> 8));
        }



        /// <summary>
        /// Pushes a single byte to the back of the message.
        /// </summary>
        /// <param name="val">Byte value to push.</param>
        public void PushByte(byte val)
        {
            body.Add(val);
        }




        /// <summary>
        /// Pushes an Unsigned 32 bit integer value to the back of the message.
        /// </summary>
        /// <param name="val">Unsigned 32 bit integer</param>
        public void PushUInt32(uint val)
        {
            this.PushDWord(val);
        }

        /// <summary>
        /// Pushes a Unsigned 16 bit integer value to the back of the message.
        /// </summary>
        /// <param name="val">Unsigned 16 bit integer</param>
        public void PushUInt16(ushort val)
        {
            this.PushWord(val);
        }

        /// <summary>
        /// Pushes a Signed 32 bit integer value to the back of the message.
        /// </summary>
        /// <param name="val">Signed 32 bit integer.</param>
        public void PushInt32(Int32 val)
        {
            this.PushDWord((uint)val);
        }

        /// <summary>
        /// Pushes a Signed 16 bit integer value to the back of the message.
        /// </summary>
        /// <param name="val">Signed 16 bit integer</param>
        public void PushInt16(Int16 val)
        {
            this.PushWord((ushort)val);
        }



        /// <summary>
        /// Pushes a string to the back of the message.
        /// </summary>
        /// <param name="val">String value.</param>
        public void PushString(string val)
        {
            // No length prefix or terminator is written; the reader must know where the string
            // ends.
            body.AddRange(Encoding.UTF8.GetBytes(val));
        }


        /// <summary>
        /// Pushes a null terminated string to the back of the message.
        /// </summary>
        /// <param name="val">String</param>
        public void PushString_NullTerminated(string val)
        {
            body.AddRange(Encoding.UTF8.GetBytes(val));
            this.PushByte(0);
        }

        /// <summary>
        /// Pushes a string of a specific length to the back of the message.
        /// If the string length &lt; length, the string is padded with \0s
        /// </summary>
        /// <param name="val">String value</param>
        /// <param name="length">Length of the string to put in the message</param>
        public void PushFixedLengthString(string val, int length)
        {
            // Truncation and padding count UTF-16 chars; the encoded bytes are then cut to length,
            // as a non-ASCII char takes more than one byte.
            if (val.Length >= length)
            {
                val = val.Substring(0, length);
            }
            else
            {
                // Padding with null chars encodes to zero bytes, which GetString then treats as
                // the end of the string.
                val = val.PadRight(length, '\0');
            }

            body.AddRange(new ArraySegment<byte>(Encoding.UTF8.GetBytes(val), 0, length));

        }

        /// <summary>
        /// Pushes null bytes (\0) to the end of the message.
        /// </summary>
        /// <param name="length">number of \0s to push</param>
        public void PushPadding(int length)
        {
            // A new byte array is all zero, giving length null bytes.
            body.AddRange(new byte[length]);
        }





        /// <summary>
        /// Gets or sets the time that the message was sent.
        /// Is not guaranteed to be specific property for messages,
        /// as messages can be reused.
        /// </summary>
        /// <value>The time sent.</value>
        public long TimeSent
        {
            get { return this.timeSent; }
            set { this.timeSent = value; }
        }

        public bool Encrypt
        {
            get { return encrypt; }
            set { encrypt = value; }
        }


        /// <summary>
        /// Returns the contents of the message as an array of bytes
        /// </summary>
        /// <returns>Contents of the message</returns>
        public byte[] ToArray()
        {
            return body.ToArray();
        }

        public override string ToString()
        {
            // Shows the body as hex for logging and debugging.
            return Utils.ByteToHex(body.ToArray());
        }





        public IEnumerator<byte> GetEnumerator()
        {
            return body.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return body.GetEnumerator();
        }
    }
}
