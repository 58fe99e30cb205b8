using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace Authd.Tests
{
    public class ServerTests
    {
        private static StringWriter output = new StringWriter();
        /// <summary>
        /// The wrapper serializes writes from server threads, and Output locks the same wrapper
        /// when it reads the buffer.
        /// </summary>
        private static TextWriter console = TextWriter.Synchronized(output);

        static ServerTests()
        {
            Console.SetOut(console);
            new Thread(() => new Server().Start()) { IsBackground = true }.Start();
            // Blocks until the server reports it is listening, so no test connects before the
            // socket is open.
            WaitFor("waiting for client connection...", 0);
        }

        private static string Output()
        {
            lock (console)
            {
                return output.ToString();
            }
        }

        // Waits a few seconds at most for text to appear in what the server printed after position from.
        private static string WaitFor(string text, int from)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The buffer only grows, so an earlier length remains a valid start index.
            string seen = Output().Substring(from);
            while (!seen.Contains(text) && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
                seen = Output().Substring(from);
            }
            // On timeout this returns whatever text was seen, and the caller's assertions then
            // report the failure.
            return seen;
        }

        private static NetworkStream Connect(TcpClient client, byte[] init)
        {
            client.Connect("127.0.0.1", 2106);
            NetworkStream stream = client.GetStream();
            stream.ReadExactly(init, 0, init.Length);
            return stream;
        }

        private static void Send(NetworkStream stream, byte[] body)
        {
            BlowfishEngine engine = new BlowfishEngine();
            // The key is the ASCII bytes of the configured key string with a trailing zero byte
            // added.
            engine.Init(true, new KeyParameter(Encoding.ASCII.GetBytes(Authd.util.ServerInfo.ServerInfo.getInstance().getBlowfishKey() + "\0")));
            byte[] packet = new byte[body.Length + 2];
            // The length is little-endian and counts the header itself; an 8-byte body gives 10,
            // sent as 0x0a 0x00.
            packet[0] = (byte)packet.Length;
            packet[1] = (byte)(packet.Length >> 8);
            // The body length must be a multiple of 8, because whole blocks are encrypted.
            for (int i = 0; i < body.Length; i += 8)
                engine.ProcessBlock(body, i, packet, 2 + i);
            stream.Write(packet, 0, packet.Length);
        }

        [Fact]
        public void SessionSendsInitAndNamesDecryptedRequests()
        {
            int mark = Output().Length;
            byte[] init = new byte[11];
            using (TcpClient client = new TcpClient())
            {
                NetworkStream stream = Connect(client, init);
                // The first two bytes, 0x0b 0x00, are the length header for these 11 bytes.
                Assert.Equal(new byte[] { 0x0b, 0x00, 0x00, 0x9c, 0x77, 0xed, 0x03, 0x5a, 0x78, 0x00, 0x00 }, init);
                Send(stream, new byte[] { 0x00, (byte)'a', (byte)'d', (byte)'m', (byte)'i', (byte)'n', 0x00, 0x00 });
                Send(stream, new byte[] { 0x05, 0, 0, 0, 0, 0, 0, 0 });
                string seen = WaitFor("RequestServerList", mark);
                // The whole output is searched here, because the ready message was printed before
                // mark.
                Assert.Contains("waiting for client connection...", Output());
                Assert.Contains("Connection accepted.", seen);
                Assert.Contains("0000: 00 61 64 6d 69 6e 00 00", seen);
                Assert.Contains("[Client Thread] RequestAuthLogin", seen);
                Assert.Contains("[Client Thread] RequestServerList", seen);
            }
            // the closing message belongs to this client; waiting keeps it out of the other test's output
            WaitFor("Client terminated the connection.", mark);
        }

        [Fact]
        public void ClosedAndIncompleteConnectionsAreReported()
        {
            int mark = Output().Length;
            byte[] init = new byte[11];
            using (TcpClient client = new TcpClient())
            {
                // The client closes right after reading the first packet, which should be reported
                // as a normal termination.
                Connect(client, init);
            }
            Assert.Contains("[Client Thread] Client terminated the connection.", WaitFor("Client terminated", mark));

            mark = Output().Length;
            using (TcpClient client = new TcpClient())
            {
                // The header claims 0x12 = 18 bytes, but only three body bytes follow before the
                // close, so the server should report an incomplete packet instead of a
                // termination.
                Connect(client, init).Write(new byte[] { 0x12, 0x00, 0x01, 0x02, 0x03 }, 0, 5);
            }
            string seen = WaitFor("Incomplete Packet", mark);
            Assert.Contains("[Client Thread] Incomplete Packet is sent to the server, closing connection.", seen);
            Assert.DoesNotContain("Client terminated", seen);
        }
    }
}
