namespace Subspace.Net2
{
    // Controls encryption/decryption.
    // I considered making this an innerclass of Core
    // but decided to compartmentalize just to make editing easier.
    // Also use it for testing.

    // Originally I thought we would still need a basic EncryptionNone class
    // for when the client is not in the SS zone.
    // But this appears NOT to be the case.  We need to emulate CTM in all cases.

    internal class EncryptionNone_CTM : EncryptionNone
    {
        public EncryptionNone_CTM()
        {
            // Marks this as a Continuum client; everything else is inherited from EncryptionNone
            // unchanged.
            flag = ClientFlag.Continuum;
        }
    }
}
