namespace Subspace.Net2
{
    /// <summary>
    /// VIE encryption flagged for Continuum clients.
    /// </summary>
    class EncryptionVIE_CTM : EncryptionVIE_Managed
    {
        public EncryptionVIE_CTM()
            : base()
        {
            // The only difference from the base class is the flag marking these clients as
            // Continuum.
            this.flag = ClientFlag.Continuum;
        }
    }
}
