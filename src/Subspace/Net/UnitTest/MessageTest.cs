/*
 * Xunit tests that build Message buffers byte by byte and check the readers, editors and string
 * helpers against the exact bytes expected.
 */
using System;
using Subspace.Net2;
using Xunit;

namespace Subspace.Net.UnitTest
{
    public class MessageTest
    {
        [Fact]
        public void BuiltPacketReadsBack()
        {
            Message m = new Message();
            m.PushDWord(0x44332211);
            m.PushWord(0x6655);
            m.InsertWord(0xBBAA);
            // Insert calls prepend, so this byte lands before the word inserted just before it,
            // giving 01 AA BB ahead of the pushed data.
            m.InsertByte(0x01);
            // Index 8 is the high byte 0x66 of the pushed word, which is overwritten here with
            // 0x77.
            m.UpdateByte(0x77, 8);
            m.PushString_NullTerminated("rock");
            m.PushString("ab");

            Assert.Equal(new byte[] { 0x01, 0xAA, 0xBB, 0x11, 0x22, 0x33, 0x44, 0x55, 0x77,
                (byte)'r', (byte)'o', (byte)'c', (byte)'k', 0x00, (byte)'a', (byte)'b' }, m.ToArray());
            Assert.Equal(0xBBAA, m.UInt16LE(1));
            Assert.Equal(0xAABB, m.UInt16BE(1));
            Assert.Equal(0x44332211u, m.UInt32LE(3));
            Assert.Equal(0x11223344u, m.UInt32BE(3));
            Assert.Equal(0x775544332211BBAAUL, m.UInt64LE(1));
            Assert.Equal(0xAABB112233445577UL, m.UInt64BE(1));
            Assert.Equal("rock", m.GetString(9));
            Assert.Equal("ab", m.GetStringNullTerminated(14));
            Assert.Equal(new byte[] { 0xAA, 0xBB }, m.GetRange(1, 2).ToArray());
            Assert.Equal("01 aa bb 11 22 33 44 55 77 72 6f 63 6b 00 61 62 \n", m.ToString());

            m.EraseStart(3);
            // Removes the seven string bytes "rock", 0 and "ab" from the end.
            m.EraseEnd(7);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x77 }, m.ToArray());
        }

        [Fact]
        public void EdgesPadTruncateOrClear()
        {
            Message m = new Message(new byte[] { 0x01, 0x02, 0x03 });
            // Reads that run past the end count the missing bytes as zero, and writes keep only
            // the bytes that fit.
            Assert.Equal(0x0302u, m.UInt32LE(1));
            Assert.Equal(-1, new Message(new byte[] { 0xFF, 0xFF }).Int16LE(0));
            Assert.Throws<ArgumentException>(() => m.GetRange(2, 2));

            m.UpdateUInt32LE(0xDDCCBBAA, 1);
            Assert.Equal(new byte[] { 0x01, 0xAA, 0xBB }, m.ToArray());

            // Erasing more than the length empties the message rather than throwing.
            m.EraseEnd(10);
            Assert.Equal(0, m.Length);

            m.PushFixedLengthString("\u00e9", 3);
            Assert.Equal(new byte[] { 0xC3, 0xA9, 0x00 }, m.ToArray());
        }
    }
}
