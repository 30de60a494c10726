/*
 * Implements VIE key exchange and the packet cipher through Message accessors. The client sends a
 * zero-or-negative key, the server negates it, and both seed SubspaceHeavyLCG with the agreed key
 * in DoInit. Until DoInit has run, encrypt is false and Encrypt and Decrypt return leaving the
 * message and its Encrypt flag untouched. Decrypt undoes Encrypt because both chain each dword on
 * the previous ciphertext dword.
 */
using System;
using Subspace.Net2.Random;

namespace Subspace.Net2
{
    /// <summary>
    /// Encryption Type - VIE
    /// Implementation is entirely from scratch.  Applies Subspace VIE encryption
    /// </summary>
    class EncryptionVIE_Managed : Encryption
    {
        public const int BAD_KEY = -1;
        private const int MAX_PACKET_SIZE = 520;
        private int key;
        /// <summary>
        /// Holds the key stream that Encrypt and Decrypt read; keyStream only receives a byte copy
        /// of it in DoInit.
        /// </summary>
        private Message keyStreamMessage = new Message(MAX_PACKET_SIZE);
        private byte[] keyStream = new byte[MAX_PACKET_SIZE];
        private SubspaceHeavyLCG prng = new SubspaceHeavyLCG();

        public EncryptionVIE_Managed()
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
            // The key is kept at zero or below; GenerateServerResponse on the server negates it.
            if (key > 0) key = -key;
            msg.PushDWord((uint)key);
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
            // A reply equal to our own key disables encryption through BAD_KEY; a reply equal to
            // its negation becomes the shared key, e.g. -1000 sent, 1000 received.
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
            if (message.Length > MAX_PACKET_SIZE) throw new InvalidOperationException("Max Packet Length for VIE Encrption is " + MAX_PACKET_SIZE);
            if (encrypt == false)
                return;

            int K = key;
            int O = 0;
        
            // A zero first key-stream dword is taken as no key stream, so nothing is encrypted.
            if (0 == K || keyStreamMessage.Int32LE(0) == 0)
                return;

            // skip the encryption for the first check byte in incoming packets
            if (message[0] == 0x00)
            {
                O = 2;
                // encrypt dwords
                int N = (message.Length - 2) / 4 + 1;
                for (int i = 0; i < N; ++i)
                {
                    // The ciphertext just written becomes K for the next dword, chaining each
                    // block to the one before.
                    K = message.Int32LE(O + i * 4) ^ keyStreamMessage.Int32LE(i * 4) ^ K;
                    message.UpdateInt32LE(K, O + i * 4);
                }
            }
            else
            {
                O = 1;
                // encrypt dwords
                int N = (message.Length - 1) / 4 + 1;
                for (int i = 0; i < N; ++i)
                {
                    K = message.Int32LE(O + i * 4) ^ keyStreamMessage.Int32LE(i * 4) ^ K;
                    message.UpdateInt32LE(K, O + i * 4);
                }
            }

            message.Encrypt = true;
        }

        public override void Decrypt(ref Message message)
        {
            if (message.Length > MAX_PACKET_SIZE) throw new InvalidOperationException("Max Packet Length for VIE Encrption is " + MAX_PACKET_SIZE);
            if (encrypt == false)
                return;

            int K = key;
            int O = 0;
                        
            if (0 == K || keyStreamMessage.Int32LE(0) == 0)
                return;

            // skip the encryption for the first check byte in incoming packets
            if (message[0] == 0x00)
            {
                O = 2;
                // decrypt dwords
                int N = (message.Length - 2) / 4 + 1;
                for (int i = 0; i < N; ++i)
                {
                    // d must be read before the update overwrites it, because the next dword is
                    // unchained with this ciphertext, mirroring Encrypt.
                    int d = message.Int32LE(O + i * 4);
                    message.UpdateInt32LE(keyStreamMessage.Int32LE(i * 4) ^ K ^ d, O + i * 4);
                    K = d;
                }
            }
            else
            {
                O = 1;
                // decrypt dwords
                int N = (message.Length - 1) / 4 + 1;
                for (int i = 0; i < N; ++i)
                {
                    int d = message.Int32LE(O + i * 4);
                    message.UpdateInt32LE(keyStreamMessage.Int32LE(i * 4) ^ K ^ d, O + i * 4);
                    K = d;
                }
            }

            message.Encrypt = false;
        }

        private void DoInit()
        {
            int K = key;
            if (K == 0) return;

            prng.seed((uint)K);

            // Writes one getNextE value per word of keyStreamMessage at byte offset i*2, so the
            // stream depends only on the seed.
            for (int i = 0; i < keyStreamMessage.LengthWord; i++)
            {
                keyStreamMessage.UpdateWordLE(prng.getNextE(), i * 2);
            }
            keyStream = keyStreamMessage.ToArray();
            // Setting encrypt last means a zero key, which returns early, leaves the cipher
            // disabled.
            encrypt = true;
        }
    }
}
