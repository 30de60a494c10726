using System;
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
            msg[1] = 0x01; //OPCode
            MersenneTwister mt = new MersenneTwister((uint)Environment.TickCount); //seed it
            key = mt.Next();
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
            msg[1] = 0x02; //OPCode
            msg.PushDWord((uint)key);
            return msg;
        }

        public override void HandleLogin(Message msg)
        {
            int k = (int)msg.UInt32LE(2);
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

        private unsafe void DoInit()
        {
            int K = key;
            if (K == 0)
                return;

            fixed (byte* Key = keyStream)
            {
                ushort* KeyS = (ushort*)Key;
                prng.seed((uint)K);
                for (int i = 0; i < 260; i++)
                {
                    KeyS[i] = prng.getNextE();
                }
            }

            encrypt = true;
        }
    }
}
