/*
 * Implements the VIE key exchange and packet cipher with spans and a pointer-filled key stream.
 * The client's GenerateLogin sends a zero-or-negative key in a CONN packet, the server negates it
 * in GenerateServerResponse, and the client's HandleLogin adopts that negated reply, so both sides
 * run DoInit with one key and seed SubspaceHeavyLCG alike. Until DoInit has run, encrypt is false
 * and Crypt leaves messages untouched.
 */
using System;
using System.Buffers.Binary;
using Subspace.Net2.Random;

namespace Subspace.Net2
{
    [Obsolete("This class has been superseded by the EncryptionVIE_Managed")]
    partial class EncryptionVIE : Encryption
    {
        public const int BAD_KEY = -1;
        private const int MAX_PACKET_SIZE = 520;
        private int key;
        private byte[] keyStream = new byte[MAX_PACKET_SIZE];
        private SubspaceHeavyLCG prng = new SubspaceHeavyLCG();

        public EncryptionVIE()
        {
            flag = ClientFlag.VIE;
            encrypt = false;
            key = BAD_KEY;
            Array.Clear(keyStream, 0, keyStream.Length);
        }

        public override Message GenerateLogin()
        {
            Message msg = new Message(new byte[2]);
            msg[1] = (byte)CoreFlag.CONN; //OPCode
            MersenneTwister mt = new MersenneTwister((uint)Environment.TickCount); //seed it
            key = mt.Next();
            // The key ends up zero or negative, so the server's negated reply is zero or positive.
            if (key > 0) key = -key;
            msg.PushDWord((uint)key);
            // The flag lands at index 6, the byte Core.Connection checks on the server side.
            msg.PushByte((byte)flag);
            msg.PushByte(0x00);
            return msg;
        }

        public override Message GenerateServerResponse(Message receivedMessage)
        {
            key = -(int)receivedMessage.UInt32LE(2);
            DoInit();

            Message msg = new Message(new byte[2]);
            msg[1] = (byte)CoreFlag.CONNACK; //OPCode
            msg.PushDWord((uint)key);
            return msg;
        }

        public override void HandleLogin(Message msg)
        {
            int k = (int)msg.UInt32LE(2);
            // Example: a client key of -1000 gets reply 1000, fails this test, passes the next and
            // adopts 1000; an unchanged echo of -1000 sets BAD_KEY instead and leaves encryption
            // off.
            if (k == key)
            {
                key = BAD_KEY;
            }
            else if (key == -k)
            {
                key = k;
                DoInit();
            }
        }

        public override void Encrypt(ref Message message)
        {
            if (Crypt(message, true))
                message.Encrypt = true;
        }

        public override void Decrypt(ref Message message)
        {
            if (Crypt(message, false))
                message.Encrypt = false;
        }

        /// <summary>
        /// Chains each dword after the check byte(s) with the key stream and the previous
        /// ciphertext dword; a short last dword is worked on as if padded with zeros.
        /// </summary>
        private bool Crypt(Message message, bool encrypting)
        {
            if (message.Length > MAX_PACKET_SIZE) throw new InvalidOperationException("Max Packet Length for VIE Encrption is " + MAX_PACKET_SIZE);
            if (encrypt == false || key == 0 || BinaryPrimitives.ReadInt32LittleEndian(keyStream) == 0)
                return false;

            // Core packets start with 0x00 and keep both header bytes clear; others keep only the
            // first byte clear.
            int O = message[0] == 0x00 ? 2 : 1;
            // Four spare bytes let a short final dword be read and written as if zero-padded; only
            // bytes below Length are copied back into the message.
            byte[] data = new byte[MAX_PACKET_SIZE + 4];
            message.ToArray().CopyTo(data, 0);

            int K = key;
            for (int i = 0; O + i * 4 < message.Length; i++)
            {
                Span<byte> dword = data.AsSpan(O + i * 4, 4);
                int d = BinaryPrimitives.ReadInt32LittleEndian(dword);
                int result = BinaryPrimitives.ReadInt32LittleEndian(keyStream.AsSpan(i * 4)) ^ K ^ d;
                BinaryPrimitives.WriteInt32LittleEndian(dword, result);
                // Chaining always uses the ciphertext dword: the new result when encrypting, the
                // input when decrypting.
                K = encrypting ? result : d;
            }

            for (int i = O; i < message.Length; i++)
                message[i] = data[i];
            return true;
        }

        private unsafe void DoInit()
        {
            int K = key;
            if (K == 0)
                return;

            fixed (byte* keyStreamBytes = keyStream)
            {
                ushort* keyStreamWords = (ushort*)keyStreamBytes;
                prng.seed((uint)K);
                // 260 ushorts fill all 520 bytes of keyStream.
                for (int i = 0; i < 260; i++)
                {
                    keyStreamWords[i] = prng.getNextE();
                }
            }

            encrypt = true;
        }
    }
}
