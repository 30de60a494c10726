using System;

namespace Subspace.Net2
{
    /// <summary>
    /// Encryption type that applies no encryption whatsoever
    /// Used for testing
    /// </summary>
    class EncryptionNone : Encryption
    {
        public EncryptionNone()
        {
            // The VIE flag makes a server's Connection handler accept this login.
            flag = ClientFlag.VIE;
            encrypt = false;
            type = EncryptionType.NONE;
        }

        public override Message GenerateLogin()
        {
            // 8 zero bytes with the opcode at 1 and the flag at 6, so the key dword at bytes 2 to
            // 5 stays zero.
            Message msg = new Message(new byte[8]);
            msg[1] = (byte)CoreFlag.CONN; //OPCode
            msg[6] = (byte) flag;  //client byte

            return msg;
        }

        public override Message GenerateServerResponse(Message receivedMessage)
        {
            int key = (int)receivedMessage.UInt32LE(2);

            Message msg = new Message(new byte[2]);
            msg[1] = (byte)CoreFlag.CONNACK; //OPCode
            Console.WriteLine("Recieved key: {0} ", key);
            // Echoes the client's key unchanged.
            msg.PushDWord((uint)key);

            return msg;
        }

        public override void HandleLogin(Message msg)
        {
            //not much do do for this class of encryption
        }

        public override void Encrypt(ref Message msg)
        {
            //Nothing To Do
        }

        public override void Decrypt(ref Message msg)
        {
            //Nothing To Do
        }
    }
}
