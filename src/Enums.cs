namespace Subspace.Net2
{
    #region Standard ENUM Definitions

    /// <summary>
    /// COREFLAG enum definition, used to determine what kind of packet a message is. 
    /// COREFLAGs define behavior of chunking, stream reordering, acknowledging,
    /// packet resending, dedicated streams, playerpositions, etc.
    /// </summary>
    internal enum CoreFlag
    {
        /// <summary>
        /// Values are the second byte of a core packet whose first byte is 0x00.
        /// </summary>
        CORE = 0x00,
        CONN = 0x01,             //     \x00\x01 Connection initiation (contains timestamp, client-to-server connection initiation includes 4 0 bytes before timestamp)
        CONNACK = 0x02,          //     \x00\x02 Connection initiation response (includes encryption key for client)
        RELIABLE = 0x03,         //     \x00\x03 Indicates a packet that should arrive, which is not a core packet.
        RELIABLEACK = 0x04,      //     \x00\x04 Acknowledgement for \x00\x03, not vie encrypted (with checksums on). extra 4 0 bytes included before check byte
        SYNC = 0x05,             //     \x00\x05 Clocksync packet (with checksums on)
        SYNCACK = 0x06,          //     \x00\x06 Clocksync response (with checksums on), not vie encrypted, extra 4 0 bytes included before check byte
        DISCONNECT = 0x07,           //     \x00\x07 Tell other computer to forget about this connection immediately
        CHUNK = 0x08,            //     \x00\x08 Chunk header
        CHUNKEND = 0x09,         //     \x00\x09 Final chunk
        STREAM = 0x0A,           //     \x00\x0A Unreliable ordered stream
        STREAMCANCEL = 0x0B,     //     \x00\x0B Force cancel chunk stream id in next byte (even if 0)
        STREAMCANCELACK = 0x0C,  //     \x00\x0C Response to STREAMCANCEL
        /// <summary>
        /// Several packets are carried together in one datagram.
        /// </summary>
        CLUSTER = 0x0E,          //     \x00\x0E
        CTMCONN = 0x10,          //     \x00\x10
        CTMACK = 0x11,            //     \x00\x11
    }

    public enum ConnectionMode
    {
        SERVER = 0x00,
        CLIENT = 0x01,
    }

    public enum ConnectionState
    {
        PREPARE = 0x00,
        READY = 0x01,
        CLOSE = 0x02,
    }

    public enum ClientFlag
    {
        None = 0x00,
        VIE = 0x01,
        /// <summary>
        /// Continuum has VIE's 0x01 bit set as well.
        /// </summary>
        Continuum = 0x11,
    }

    public enum EncryptionType
    {
        NONE = 0x00,
        NONE_CTM = 0x01,
        VIE = 0x02,
        VIE_CTM = 0x03,
        CTM = 0x04,
    }


    #endregion
}
