/*
 * Abstract base for the ciphers Core holds: subclasses set type, encrypt and flag in their
 * constructors, and Core calls the login methods during connection setup and Encrypt or Decrypt
 * per packet.
 */
namespace Subspace.Net2
{
    abstract class Encryption
    {
        public EncryptionType EncryptionType
        {
            get
            {
                return type;
            }
        }

        protected EncryptionType type;
        protected bool encrypt;      //are we encrypting packets
        protected ClientFlag flag;
        public abstract Message GenerateLogin();
        public abstract Message GenerateServerResponse(Message receivedMessage);
        public abstract void HandleLogin(Message msg);
        public abstract void Encrypt(ref Message msg);
        public abstract void Decrypt(ref Message msg);
    }
}
