/*
 * Gives messages ordered, acknowledged delivery over the core connection. Each outgoing payload
 * gets a header of 0x00, the reliable flag and a 32-bit sequence number, and stays in reliableOut
 * until the peer's ack removes it. ReSend sends it again, driven by a timer that every instance
 * shares and that fires each RESEND_CHECK ms. Incoming reliable messages are acked at once, then
 * handed to core in sequence order, with early arrivals held in reliableWaiting.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace Subspace.Net2
{    
    internal class Reliable : IDisposable
    {
        public const int RESEND_CHECK    = 500;
        public const int RESEND_DELAY    = 200;
        public const int RELIABLE_TRANSIT = 5;

        /// <summary>
        /// Static, so one timer drives every instance; disposing an instance only removes its
        /// handler, and the timer keeps running.
        /// </summary>
        public static Timer resendReliable;

        private Core core;

        private Dictionary<uint, Message> reliableWaiting = new Dictionary<uint,Message>();
        private Dictionary<uint, Message> reliableOut     = new Dictionary<uint, Message>();
        private uint nextAckIn;
        private uint inTransit;
        private uint nextAckOut;

        static Reliable()
        {
            resendReliable = new Timer();
            resendReliable.AutoReset = true;
            resendReliable.Interval = RESEND_CHECK;
        }

        private object _lock_reliableOut = new object();

        private ElapsedEventHandler resendReliableEventHandler;

        public Reliable(Core c)
        {
            core = c;
            resendReliableEventHandler = new ElapsedEventHandler(this.resendReliable_Elapsed);
            resendReliable.Elapsed += resendReliableEventHandler;
            resendReliable.Start();
        }

        private void resendReliable_Elapsed(object sender, ElapsedEventArgs e)
        {
            ReSend();
        }

        public void New(Message msg)
        {
            // Reads the sequence number that follows the two-byte header; EraseStart(6) then
            // strips the header and number so core gets only the payload.
            uint msgnum = msg.UInt32LE(2);

            msg.EraseStart(6);

            Message ackMsg = new Message(new byte[] { 0x00, (byte)CoreFlag.RELIABLEACK });
            ackMsg.PushDWord(msgnum);
            // The ack goes out before the order check, so a duplicate below nextAckIn is still
            // acked but otherwise dropped.
            core.SendMsg(ackMsg);

            if (msgnum == this.nextAckIn)
            {
                core.NewMessage(msg);
                this.nextAckIn++;

                // Drains held messages in order: with nextAckIn 5 and 7 held, the arrival of 5
                // delivers 5 and stops at 6; the arrival of 6 then delivers 6 and 7, leaving
                // nextAckIn at 8.
                while (reliableWaiting.ContainsKey(this.nextAckIn))
                {
                    core.NewMessage(reliableWaiting[this.nextAckIn]);
                    reliableWaiting.Remove(this.nextAckIn);
                    this.nextAckIn++;
                }
            }
            else if (msgnum > this.nextAckIn)
            {
                reliableWaiting[msgnum] = msg;
            }
        }

        public void Ack(Message msg)
        {
            UInt32 ackID = msg.UInt32LE(2);

            lock (_lock_reliableOut)
            {
                if (!reliableOut.ContainsKey(ackID))
                    return;
                reliableOut.Remove(ackID);

                if (inTransit > 0)
                    inTransit--;
            }

            // When nothing is in transit, the backlog goes out at once instead of waiting for the
            // timer.
            if (inTransit == 0)
                ReSend();
        }

        public void SendReliable(Message msg)
        {
            Message relMsg = new Message(new byte[]{ 0x00, (byte)CoreFlag.RELIABLE });
            relMsg.TimeSent = TimerAccurate.GetTickCount();
            relMsg.PushDWord(nextAckOut);
            relMsg.Append(msg);

            lock (_lock_reliableOut)
            {
                reliableOut[nextAckOut] = relMsg;

                // Up to RELIABLE_TRANSIT + 1 messages go out directly; later ones stay stored and
                // are first sent by ReSend once they are older than RESEND_DELAY.
                if (inTransit <= RELIABLE_TRANSIT)
                {
                    inTransit++;
                    core.SendMsg(relMsg);
                }
            }

            nextAckOut++;
        }

        public void ReSend()
        {
            lock (_lock_reliableOut)
            {
                if (core.State == ConnectionState.CLOSE)
                    return;

                int resends = 0;

                foreach (Message relMsg in reliableOut.Values)
                {
                    uint now = TimerAccurate.GetTickCount();
                    if (relMsg.TimeSent < now - RESEND_DELAY)
                    {
                        relMsg.TimeSent = now;
                        core.SendMsg(relMsg);
                        resends++;

                        // Caps one pass at RELIABLE_TRANSIT + 1 sends; which messages go first
                        // follows the dictionary's enumeration order.
                        if (resends > RELIABLE_TRANSIT)
                            break;
                    }
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                resendReliable.Elapsed -= resendReliableEventHandler;

                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed;
    }
}
