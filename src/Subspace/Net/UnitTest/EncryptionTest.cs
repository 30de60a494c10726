/*
 * Checks that the managed and unmanaged VIE classes, keyed from the same login packet, encrypt two
 * packets of different headers and lengths (11 and 9 bytes) to identical bytes, that encrypting
 * changes the bytes, and that Decrypt gives back the plaintext.
 */
using Subspace.Net2;
using Xunit;

namespace Subspace.Net.UnitTest
{
    public class EncryptionTest
    {
        [Fact]
        public void BothVieClassesAgreeAndDecryptUndoesEncrypt()
        {
            // Both instances get their key from this one login packet, so they must end up with
            // the same key state.
            Message login = new Message(new byte[] { 0x00, 0x01, 0x9C, 0xFF, 0xFF, 0xFF, 0x01, 0x00 });
            EncryptionVIE_Managed managed = new EncryptionVIE_Managed();
            managed.GenerateServerResponse(login);
            EncryptionVIE unmanaged = new EncryptionVIE();
            unmanaged.GenerateServerResponse(login);

            byte[][] plains =
            {
                new byte[] { 0x00, 0x03, 1, 0, 0, 0, 0x10, 0x20, 0x30, 0x40, 0x50 },
                new byte[] { 0x0E, 1, 2, 3, 4, 5, 6, 7, 8 },
            };
            foreach (byte[] plain in plains)
            {
                Message a = new Message(plain);
                Message b = new Message(plain);
                // Each class works on its own Message, because Encrypt takes the Message by ref.
                managed.Encrypt(ref a);
                unmanaged.Encrypt(ref b);
                Assert.NotEqual(plain, a.ToArray());
                Assert.Equal(a.ToArray(), b.ToArray());

                managed.Decrypt(ref a);
                unmanaged.Decrypt(ref b);
                Assert.Equal(plain, a.ToArray());
                Assert.Equal(plain, b.ToArray());
            }
        }
    }
}
