using System;
using System.Collections.Generic;

namespace Subspace.Net2
{
    /// <summary>
    /// A library for handling the compression/encrption and other issues related to the subspace protocol
    /// It can work in either client (class to creat a connection to a subspace server
    /// or server (class that allows a server to listen for connection requests
    /// </summary>
    [System.CLSCompliant(false)]
    public class Core : IDisposable
    {
        #region MemberVariables

        /// <summary>
        /// Payload bytes per CHUNK or STREAM piece, not counting the header. CHUNK adds 2 header
        /// bytes; STREAM adds 6, the 2-byte header plus the total-size dword.
        /// </summary>
        public const int MAX_STREAM_PACKET_SIZE = 496;
        /// <summary>
        /// Each queue is touched only while holding its own lock object, because the network side
        /// and the consumer call in from different threads.
        /// </summary>
        private Queue<Message> In = new Queue<Message>();
        private object _lock_In = new object();
        private Queue<Message> Out = new Queue<Message>();
        private object _lock_Out = new object();
        /// <summary>
        /// _packetsIn counts only packets that arrived encrypted. _packetsOut counts every queued
        /// packet. SendSync reports both.
        /// </summary>
        private volatile uint _packetsIn = 0;
        private volatile uint _packetsOut = 0;
        private uint _request_time, _reply_time, _server_offset_time;
        private ConnectionState state;
        public readonly ConnectionMode Mode;
        private Encryption encryption;
        private Reliable reliableHandler;
        /// <summary>
        /// Chunk reassembly state. _ChunkCurrent is true between the first CHUNK and the CHUNKEND.
        /// </summary>
        private bool _ChunkCurrent = false;
        private Message _Chunk = new Message();
        /// <summary>
        /// Bytes of the current stream still expected. 0 means no stream is in progress, so the
        /// next STREAM starts a new one.
        /// </summary>
        private uint _StreamCount = 0;
        private Message _Stream = new Message();
        private bool disposed = false;
        #endregion

        /// <summary>
        /// This is the default constructor, and you should always use it.  The server should use 
        /// no encryption type or else things will get ugly.  See the other constructors for details
        /// </summary>
        public Core() : this(ConnectionMode.CLIENT, EncryptionType.NONE) { }

        /// <summary>
        /// This constructor can allow you to specify the mode and encryptionType for subspace
        /// </summary>
        /// <param name="mode">subspace mode.  Options are SERVER, CLIENT</param>
        /// <param name="encryptionType">no encryption, CONTINUUM VIE, CONTINUUM CTMCS, or continuum CONTINUUM QCRYPT</param>
        public Core(ConnectionMode mode, EncryptionType encryptionType)
        {
            // CTM throws here, before Mode or the reliable handler are set.
            switch (encryptionType)
            {
                case EncryptionType.NONE:
                    encryption = new EncryptionNone();
                    break;

                case EncryptionType.NONE_CTM:
                    encryption = new EncryptionNone_CTM();
                    break;

                case EncryptionType.VIE:
                    encryption = new EncryptionVIE_Managed();
                    break;

                case EncryptionType.VIE_CTM:
                    encryption = new EncryptionVIE_CTM();
                    break;

                case EncryptionType.CTM:
                    throw new NotImplementedException();

                default:
                    Console.WriteLine("Invalid Encryption Option\n");
                    break;
            }

            Mode = mode;

            // The reliable handler gets this Core, so it is built last, after the other fields are
            // set.
            reliableHandler = new Reliable(this);
        }

        #region NetworkIn
        /// <summary>
        /// Call this from your custom message retrieval loop to processes each message individually
        /// </summary>
        /// <param name="msg"></param>
        public void NewMessage(Message msg)
        {
            // Decryption runs once per wire packet. Clearing the flag marks the bytes as
            // plaintext, and cluster pieces arrive already cleared, so they are not counted again.
            if (msg.Encrypt)
            {
                encryption.Decrypt(ref msg);
                _packetsIn++;
                msg.Encrypt = false;
            }

            // A first byte of 0x00 marks a core control packet and byte 1 selects its type.
            // Anything else goes straight to the inbound queue.
            if (msg[0] == 0x00)
            {

                switch ((CoreFlag)msg[1])
                {
                    case CoreFlag.CONN:
                        Connection(msg);
                        break;

                    case CoreFlag.CONNACK:
                        ConnectionAck(msg);
                        break;

                    case CoreFlag.RELIABLE:
                        Reliable(msg);
                        break;

                    case CoreFlag.RELIABLEACK:
                        ReliableAck(msg);
                        break;

                    case CoreFlag.SYNC:
                        Sync(msg);
                        break;

                    case CoreFlag.SYNCACK:
                        SyncAck(msg);
                        break;

                    case CoreFlag.DISCONNECT:
                        Disconnect(msg);
                        break;

                    case CoreFlag.CHUNK:
                        Chunk(msg);
                        break;

                    case CoreFlag.CHUNKEND:
                        ChunkEnd(msg);
                        break;

                    case CoreFlag.STREAM:
                        Stream(msg);
                        break;

                    case CoreFlag.STREAMCANCEL:
                        StreamCancel(msg);
                        break;

                    case CoreFlag.STREAMCANCELACK:
                        StreamCancelAck(msg);
                        break;

                    case CoreFlag.CLUSTER:
                        Cluster(msg);
                        break;

                    case CoreFlag.CTMCONN:
                        CtmConnection(msg);
                        break;

                    case CoreFlag.CTMACK:
                        CtmConnectionAck(msg);
                        break;

                    default:
                        Console.WriteLine("{0} Invalid Control Packet\n", msg[1]);
                        break;
                }

            }
            else
            {
                NewNonCoreMessage(msg);
            }
        }


        /// <summary>
        /// Queues a message for NextIn. Reassembled chunks and streams also come through here, and
        /// their first byte comes from the payload, so 0x00 is only logged and the message is still
        /// queued.
        /// </summary>
        private void NewNonCoreMessage(Message msg)
        {
            if (msg[0] == 0x00)
            {
                Console.WriteLine("NewNonCoreMessage: Recieved CoreMessage..this shouldnt happen :/");
            }

            lock (_lock_In)
            {
                In.Enqueue(msg);
            }
        }


        /// <summary>
        /// Server side only; a client throws on this packet.
        /// </summary>
        private void Connection(Message msg)
        {
            if (Mode == ConnectionMode.CLIENT)
                throw new InvalidOperationException("Recieved Connection in Client Mode.");

            // Byte 6 carries the client's encryption flag. A None flag is dropped without a log
            // line.
            if (msg[6] == (byte)ClientFlag.Continuum || msg[6] == 0x10 || msg[6] == (byte)ClientFlag.VIE)
            {
                // The queues are cleared before the response is queued; the reverse order would
                // discard the response.
                ClearBuffers();
                SendRawMessage(encryption.GenerateServerResponse(msg));
                state = ConnectionState.READY;
            }
            else if (msg[6] != (byte)ClientFlag.None)
            {
                Console.WriteLine(msg.ToString());
                Console.WriteLine("Unrecognised Encryption. Ignoring Conection. Does your server have multiple IP addresses, you must bind to just one.");
            }
        }

        private void ConnectionAck(Message msg)
        {
            if (Mode == ConnectionMode.SERVER)
            {
                Console.WriteLine("Recieved ConnectionAck in Server Mode.  Ignoring {0}", Utils.ByteToHex(msg.ToArray()));
                return;
            }

            switch (encryption.EncryptionType)
            {
                case EncryptionType.NONE:
                case EncryptionType.NONE_CTM:
                case EncryptionType.VIE:
                case EncryptionType.VIE_CTM:
                    // HandleLogin sets up the key stream before READY, since SendMsg starts
                    // encrypting as soon as the state is READY.
                    encryption.HandleLogin(msg);
                    ClearBuffers();
                    state = ConnectionState.READY;
                    break;

                case EncryptionType.CTM:
                    Console.WriteLine("CTM does not send Subgame ConnectionAck\n");
                    break;

                default:
                    Console.WriteLine("Invalid Encryption Option\n");
                    break;
            }
        }

        private void Reliable(Message msg)
        {
            reliableHandler.New(msg);
        }

        private void ReliableAck(Message msg)
        {
            reliableHandler.Ack(msg);
        }

        private void Sync(Message msg)
        {
            // The peer's time, in units of 10 ms, echoed back unchanged.
            uint requestTimeMS = msg.UInt32LE(2);

            Message response = new Message(new byte[] { 0x00, (byte)CoreFlag.SYNCACK });
            response.PushDWord(requestTimeMS); // server asked us to send it back
            // The local tick divided by 10, e.g. 123456 ms is sent as 12345.
            response.PushDWord(TimerAccurate.GetTickCount() / 10); // our time under new sync protocol
            // Before READY, SendMsg drops messages, so the reply goes out raw instead.
            if (state == ConnectionState.READY)
            {
                SendMsg(response);
            }
            else
            {
                SendRawMessage(response);
            }
        }

        /// <summary>
        /// Allows the client to calculate a delay offset to allow some servers
        /// to send data slightly ahead of time.  d offset is the offset in 
        /// MS to subtract from packet arrival time to get actual arrival time
        /// </summary>
        /// <param name="msg"></param>
        private void SyncAck( Message msg )
        {
            // Both timestamps below come in 10 ms units and are scaled back to ms.
            uint localTime = TimerAccurate.GetTickCount( );

            //calculate round time
            _request_time = msg.UInt32LE(2) * 10;
            _reply_time = msg.UInt32LE(6) * 10;
            // Example: local 10000, request 980*10 = 9800, reply 5000*10 = 50000, so rt = 200 and
            // offset = 50000 + 100 - 10000 = 40100.
            uint rt = ( localTime - _request_time );

            //calculate the server time offset
            //remote time at reply + half the round time - local time now
            _server_offset_time = _reply_time + (rt / 2) - localTime;

            // When the server clock is behind, the uint offset wraps. ServerGetTickCount adds it
            // back with the same wrap, so the sum still comes out right.
            Console.WriteLine("SyncAck: Round Time: {0}  Offset Time: {1}\n", rt, _server_offset_time);
        }

        private void Disconnect(Message msg)
        {
            // Only the first disconnect acts, so repeats are ignored.
            if (state != ConnectionState.CLOSE)
            {
                if (Mode == ConnectionMode.CLIENT)
                {
                    // SendDisconnect also clears both queues and sets CLOSE; the assignment below
                    // covers server mode.
                    SendDisconnect();
                }
                state = ConnectionState.CLOSE;
                Console.WriteLine("Connection Closed\n");
            }
        }

        private void Chunk(Message msg)
        {
            // Drops the 2-byte header; only the payload is collected.
            msg.EraseStart( 2 );
            if (!_ChunkCurrent)
            {
                _Chunk = new Message();
                _Chunk.Append(msg);
                _ChunkCurrent = true;
                return;
            }
            _Chunk.Append(msg);
        }

        private void ChunkEnd(Message msg)
        {
            msg.EraseStart( 2 );
            _Chunk.Append(msg);
            // The whole concatenation is delivered as one message. The next CHUNK builds a new
            // buffer, so the queued message is not appended to afterwards.
            NewNonCoreMessage(_Chunk);
            _ChunkCurrent = false;
        }

        private void Stream(Message msg)
        {
            // Every STREAM piece repeats the total size, but it is read only from the piece that
            // starts a stream.
            uint size = msg.UInt32LE( 2 );
            msg.EraseStart( 6 );
            if (_StreamCount == 0)
            {
                _StreamCount = size;
                _Stream = new Message( );
            }
            _Stream.Append( msg );
            // The count is clamped at 0 rather than wrapping when a piece is longer than what
            // remains. Example: a total of 1000 in pieces of 496, 496 and 8 leaves 504, 8, then 0.
            if ((uint)msg.Length >= _StreamCount)
                _StreamCount = 0;
            else
                _StreamCount -= (uint)msg.Length;

            // The count is unsigned, so this is true only at exactly 0.
            if (_StreamCount <= 0)
            {
                _Stream.Encrypt = false;
                NewNonCoreMessage(_Stream);
            }
        }

        /// <summary>
        /// Nuke the current Stream
        /// </summary>
        /// <param name="msg">message to recieve</param>
        private void StreamCancel(Message msg)
        {
            Message ack = new Message(new byte[] { 0x00, (byte)CoreFlag.STREAMCANCELACK });
            // The acknowledgement is sent reliably, then any partial stream is dropped.
            SendReliable(ack);

            _StreamCount = 0;
            _Stream = new Message();
        }

        private void StreamCancelAck(Message msg)
        {
            Console.WriteLine("StreamCancelAck Packet Recieved but not supported so ignore\n");
        }


        /// <summary>
        /// Split a packet into it's individual components
        /// </summary>
        /// <param name="msg">message to split into smaller parts</param>
        private void Cluster(Message msg)
        {
            int offset = 0;

            //get rid of first 2 bytes [header][0x1e]
            msg.EraseStart( 2 );

            // Each entry is one length byte followed by that many bytes. Example: 03 a b c 02 d e
            // holds entries of 3 and 2 bytes. A length byte caps an entry at 255 bytes.
            while (offset < msg.Length)
            {
                //the first byte of a message is the length of the message
                int size = msg[offset];

                //stop if the stated length runs past the end of the cluster
                if (size > msg.Length - offset - 1)
                    break;

                //an empty entry carries nothing to process
                if (size == 0)
                {
                    offset += 1;
                    continue;
                }

                //fetch the actual message for processing
                Message brokenMsg = msg.GetRange(offset + 1, size);

                //reverse the fact that CORE doesnt get encrypted on send and therefore doesnt
                //get decrypted on recieve
                brokenMsg.Encrypt = false;

                // Entries go back through NewMessage, so they may be core packets, including
                // nested clusters.
                NewMessage(brokenMsg);

                //jump to next packet
                offset += size + 1;                
            }

        }

        private void CtmConnection(Message msg)
        {
            Console.WriteLine("CTM Connection Packet Recieved but not supported so ignore\n");
        }

        private void CtmConnectionAck(Message msg)
        {
            Console.WriteLine("CTM Connection Packet Recieved but not supported so ignore\n");
        }

        #endregion NetworkIn

        #region NetworkOut
        /// <summary>
        /// Queues the message as it is, unencrypted, and counts it. The handshake uses this because
        /// SendMsg sends nothing before READY.
        /// </summary>
        public void SendRawMessage(Message msg)
        {
            lock (_lock_Out)
            {
                Out.Enqueue(msg);
                _packetsOut++;
            }
        }

        public void SendMsg(Message msg)
        {
            if (state == ConnectionState.READY)
            {
                // Encryption works on the result of msg.Copy() rather than on msg itself.
                Message copy = msg.Copy();
                encryption.Encrypt(ref copy);
                SendRawMessage(copy);
            }
            else
            {
                // Outside READY the message is dropped with only this log line.
                Console.WriteLine("Connection not Ready\n");
            }
        }

        /// <summary>
        /// Sends a connection request to a subspace server.
        /// </summary>
        public void SendConnection(EncryptionType enc)
        {
            if (Mode == ConnectionMode.SERVER)
                throw new InvalidOperationException("Tried to send Connection in Server Mode");

            // A new encryption object is built for each connection attempt, so no key from an
            // earlier session carries over.
            encryption = null;
            Message msg = new Message();

            switch (enc)
            {
                case EncryptionType.NONE:
                    encryption = new EncryptionNone();
                    msg = encryption.GenerateLogin();
                    break;

                case EncryptionType.NONE_CTM:
                    encryption = new EncryptionNone_CTM();
                    msg = encryption.GenerateLogin();
                    break;

                case EncryptionType.VIE:
                    encryption = new EncryptionVIE_Managed();
                    msg = encryption.GenerateLogin();
                    break;

                case EncryptionType.VIE_CTM:
                    encryption = new EncryptionVIE_CTM();
                    msg = encryption.GenerateLogin();
                    break;

                case EncryptionType.CTM:
                    throw new NotImplementedException();

                default:
                    Console.WriteLine("Invalid Encryption Option\n");
                    break;
            }
            // Sent raw, because the state is not READY yet.
            SendRawMessage(msg);
        }

        public void SendReliable(Message msg)
        {
            reliableHandler.SendReliable(msg);
        }

        public void SendSync()
        {
            Message msg = new Message(new byte[] { 0x00, (byte) CoreFlag.SYNC });
            msg.PushDWord( TimerAccurate.GetTickCount() / 10 );
            // SendRawMessage counts a packet only after queuing it, so +1 includes this sync
            // packet itself.
            msg.PushDWord( _packetsOut + 1 );
            msg.PushDWord( _packetsIn );
            SendMsg( msg );
        }


        public void SendDisconnect( )
        {
            // Pending traffic in both directions is discarded, so the disconnect is the only thing
            // left to send.
            lock (_lock_In)
            {
                In.Clear( );
            }

            lock (_lock_Out)
            {
                Out.Clear( );
            }

            Message disc = new Message(new byte[] { 0x00, (byte) CoreFlag.DISCONNECT });
            // Goes through SendMsg, so it is sent only while the state is READY. CLOSE is set
            // afterwards.
            SendMsg(disc);
            state = ConnectionState.CLOSE;
        }

        /// <summary>
        /// Warning Warning Warning Warning Warning Warning Warning 
        /// Sending something as a chunk means it will split it into many pieces, and then on the other side, 
        /// the entire thing then becomes ONE packet
        /// Use for sending non-time-sensitive things. 
        /// 
        /// Don't use SendChunk unless you know what you're doing.
        /// </summary>
        /// <param name="msg"></param>
        public void SendChunk( Message msg )
        {
            // Example: 1000 bytes go out as CHUNK 496, CHUNK 496, CHUNKEND 8. A message of 496
            // bytes or fewer is sent as a single CHUNKEND.
            msg = msg.Copy();
            while (msg.Length > MAX_STREAM_PACKET_SIZE)
            {
                Message chunkMsg = new Message(new byte[] { 0x00, (byte)CoreFlag.CHUNK });
                chunkMsg.Append(msg.GetRange(0, MAX_STREAM_PACKET_SIZE));
                SendReliable(chunkMsg);
                msg.EraseStart(MAX_STREAM_PACKET_SIZE);
            }

            Message chunkEnd = new Message(new byte[] { 0x00, (byte)CoreFlag.CHUNKEND });
            chunkEnd.Append(msg);
            SendReliable(chunkEnd);
        }

        public void SendStream( Message msg )
        {
            msg = msg.Copy();
            // The total size taken before splitting is repeated in every piece. Example: 1000
            // bytes give three STREAM packets with size 1000 and payloads 496, 496 and 8.
            uint size = (uint)msg.Length;
           

            if (msg.Length > MAX_STREAM_PACKET_SIZE)
            {
                while (msg.Length > MAX_STREAM_PACKET_SIZE)
                {
                    Message streamMsg = new Message(new byte[] { 0x00, (byte)CoreFlag.STREAM });
                    streamMsg.PushDWord(size);
                    streamMsg.Append(msg.GetRange(0, MAX_STREAM_PACKET_SIZE));
                    SendReliable(streamMsg);
                    msg.EraseStart(MAX_STREAM_PACKET_SIZE);
                }
                
            }

            Message finalPacket = new Message(new byte[] { 0x00, (byte)CoreFlag.STREAM });
            finalPacket.PushDWord(size);
            finalPacket.Append(msg);
            SendReliable(finalPacket);
        }

        public void SendStreamCancel()
        {
            Message msg = new Message(new byte[] { 0x00, (byte) CoreFlag.STREAMCANCEL });
            SendReliable(msg);
        }

        /// <summary>
        /// implementation shouldn't use cluster messages.
        /// </summary>
        /// <param name="msg"></param>
        public void SendCluster( Message msg )
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Non-blocking: returns null when the queue is empty.
        /// </summary>
        public Message NextOut()
        {
            lock (_lock_Out)
            {
                if (Out.Count > 0)
                {
                    return Out.Dequeue();
                }
                return null;
            }
        }

        public Message NextIn()
        {
            lock (_lock_In)
            {
                if (In.Count > 0)
                {
                    return In.Dequeue();
                }
                return null;
            }
        }

        #endregion NetworkOut

        #region Properties
        public ConnectionState State
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Amount of milliseconds ahead of the client that the server's time is running from game timer
        /// </summary>
        public uint ServerTimeOffset
        {
            get
            {
                return _server_offset_time;
            }
        }

        /// <summary>
        /// GetTickCount based on server's clock (GetTickCount + Offset)
        /// </summary>
        public uint ServerGetTickCount
        {
            get
            {
                // Unsigned addition wraps, matching how the offset itself wraps.
                return _server_offset_time + TimerAccurate.GetTickCount();
            }
        }
        #endregion

        /// <summary>
        /// Each queue is cleared under its own lock; the two clears are not one atomic step.
        /// </summary>
        private void ClearBuffers()
        {
            lock (_lock_In)
            {
                In.Clear();
            }
            lock (_lock_Out)
            {
                Out.Clear();
            }
        }


        #region IDisposable
        /// <summary>
        /// Releases all resources held by this Core.  Used to clean up the Reliable
        /// handler and any pending Reliable packets.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the 
        /// runtime from inside the finalizer and you should not reference 
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Release managed resources.
                    reliableHandler.Dispose();
                }

                // Note disposing has been done.
                disposed = true;
            }
        }
        #endregion
    }
}
