using System;
using System.Net.Sockets;

namespace Subspace.Net2
{
    /// <summary>
    /// Creates and interprets ping/pong messages
    /// </summary>
    [CLSCompliant(false)]
    public class Ping
    {
        /// <summary>
        /// Create a new ping message
        /// </summary>
        public static Message CreatePing()
        {
            Message pingMsg = new Message();
            // The only payload is the sender's current tick count as a 32-bit value.
            pingMsg.PushUInt32(TimerAccurate.GetTickCount());
            return pingMsg;
        }


        /// <summary>
        /// Read a ping message and return how many players are in the zone.
        /// </summary>
        /// <returns>Returns the number of players in the zone or 0 if there is a problem.</returns>
        public static Int32 PlayersFromPong(Message pong)
        {
            // Only an exactly 8-byte pong is read; any other length, including empty, yields 0
            // instead of throwing.
            if (pong.Length == 8)
                return pong.Int32LE(0);
            else
                return 0;
        }
    }
}
