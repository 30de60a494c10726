/*
 * Runs a client Core and a server Core against each other over two UDP sockets on loopback, using
 * the encryption named on the command line, and walks through connect, reliable messages, a stream
 * longer than one stream packet, a time sync and a disconnect. The Cores never touch a socket
 * here: Step drains each Core's NextOut into its own socket, addressed to the other socket, then
 * reads each socket and passes every datagram to the matching Core's NewMessage. Run chains the
 * phases, each driven by RunUntil, which calls Step until a condition holds or the shared Deadline
 * passes. The exit code is 0 on success and 1 on bad usage or a timeout.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Subspace.Net2.Example
{
    /// <summary>
    /// Plays both ends of a connection on loopback: the loop that moves each Core's datagrams.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Main checks membership here before calling Enum.Parse, so any name outside this list
        /// prints the usage instead of throwing. Each entry must therefore match an EncryptionType
        /// member exactly.
        /// </summary>
        private static readonly string[] EncryptionNames = { "NONE", "NONE_CTM", "VIE", "VIE_CTM" };
        /// <summary>
        /// This is set once, when the static fields initialize, so every phase of Run shares one
        /// ten-second budget rather than getting its own.
        /// </summary>
        private static readonly DateTime Deadline = DateTime.UtcNow.AddSeconds(10);

        private EncryptionType encryption;
        private Core client = new Core();
        private Core server;
        /// <summary>
        /// Port 0 lets the system pick a free port. Send reads the port it picked back from
        /// LocalEndPoint.
        /// </summary>
        private UdpClient clientSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private UdpClient serverSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        static int Main(string[] args)
        {
            // At least one word must follow the encryption name, because the reliable and stream
            // phases send the words.
            if (args.Length < 2 || !EncryptionNames.Contains(args[0]))
            {
                Console.WriteLine("usage: Example NONE|NONE_CTM|VIE|VIE_CTM WORD...");
                return 1;
            }

            return new Program(Enum.Parse<EncryptionType>(args[0])).Run(args.Skip(1).ToArray());
        }

        private Program(EncryptionType encryption)
        {
            this.encryption = encryption;
            // The client gives the same encryption in SendConnection below, so both ends are set
            // to one type.
            server = new Core(ConnectionMode.SERVER, encryption);
        }

        private int Run(string[] words)
        {
            client.SendConnection(encryption);
            // No datagram moves until RunUntil calls Step, so whatever SendConnection queued only
            // goes out inside this loop.
            if (!RunUntil(() => client.State == ConnectionState.READY && server.State == ConnectionState.READY))
                return TimedOut();
            Console.WriteLine("client {0}, server {1}", client.State, server.State);

            foreach (string word in words)
                client.SendReliable(new Message(Encoding.UTF8.GetBytes(word)));

            StringBuilder longText = new StringBuilder();
            // Appending stops only once the text is longer than MAX_STREAM_PACKET_SIZE, so the
            // stream cannot fit one packet. Length counts chars, and the UTF-8 bytes are at least
            // as many. For example, the words "a b" add "a b " (4 chars) per round.
            while (longText.Length <= Core.MAX_STREAM_PACKET_SIZE)
                longText.Append(string.Join(" ", words)).Append(' ');
            client.SendStream(new Message(Encoding.UTF8.GetBytes(longText.ToString())));

            int received = 0;
            // The target is one message per word plus one for the whole stream, which arrives as a
            // single message. received lives outside the lambda, so the count builds up across
            // Steps.
            if (!RunUntil(() => PrintReceived(ref received) == words.Length + 1))
                return TimedOut();

            client.SendSync();
            // The sync answer is back once no datagram has moved for 50 steps.
            int idle = 0;
            // Any step that moves a datagram resets idle to 0. Only 51 quiet steps in a row, each
            // at least 1 ms because of the sleep in Step, end the wait.
            if (!RunUntil(() => (idle = Step() ? 0 : idle + 1) > 50))
                return TimedOut();
            // The cast drops any fraction of a millisecond.
            Console.WriteLine("server time offset: {0} ms", (int)client.ServerTimeOffset);

            client.SendDisconnect();
            // Only the server's state is awaited; the client's state is printed as it is at that
            // moment.
            if (!RunUntil(() => server.State == ConnectionState.CLOSE))
                return TimedOut();
            Console.WriteLine("client {0}, server {1}", client.State, server.State);
            return 0;
        }

        private int PrintReceived(ref int received)
        {
            // The loop increment runs after each printed message, so received grows by exactly the
            // number of messages taken from NextIn.
            for (Message msg; (msg = server.NextIn()) != null; received++)
                Console.WriteLine("server got {0} bytes: {1}", msg.Length, Encoding.UTF8.GetString(msg.ToArray()));
            return received;
        }

        private bool RunUntil(Func<bool> done)
        {
            while (!done())
            {
                if (DateTime.UtcNow > Deadline)
                    return false;
                Step();
            }
            return true;
        }

        /// <summary>
        /// Sends what each Core queued to the other end and hands it what arrived.
        /// </summary>
        /// <returns>whether any datagram moved</returns>
        private bool Step()
        {
            // The non-short-circuit | makes sure the server is drained even when the client sent
            // something; with || it would wait a step.
            bool moved = Send(client, clientSocket, serverSocket) | Send(server, serverSocket, clientSocket);
            // The short sleep gives loopback time to deliver what was just sent before Available
            // is checked.
            Thread.Sleep(1);
            return Receive(serverSocket, server) | Receive(clientSocket, client) | moved;
        }

        private static bool Send(Core core, UdpClient from, UdpClient to)
        {
            bool sent = false;
            for (Message msg; (msg = core.NextOut()) != null; sent = true)
            {
                byte[] bytes = msg.ToArray();
                // Each datagram goes to the other socket's bound endpoint, so the two sockets only
                // ever talk to each other.
                from.Send(bytes, bytes.Length, (IPEndPoint)to.Client.LocalEndPoint);
            }
            return sent;
        }

        private static bool Receive(UdpClient socket, Core core)
        {
            bool received = false;
            // Available is checked before every Receive, so the loop never blocks on an empty
            // socket.
            for (; socket.Available > 0; received = true)
            {
                // The sender is not used. Which Core gets the datagram depends only on the socket
                // it arrived on.
                IPEndPoint sender = null;
                core.NewMessage(new Message(socket.Receive(ref sender)));
            }
            return received;
        }

        private static int TimedOut()
        {
            Console.WriteLine("timed out");
            return 1;
        }
    }
}
