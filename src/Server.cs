/*
 * Entry point. It listens for TCP connections on port 2106 and gives each accepted client to a
 * ClientThread. That ClientThread starts its own thread, so the accept loop never waits on a
 * client.
 */
using System.Net.Sockets;

namespace Authd
{
    public class Server
    {
        public void Start()
        {
            TcpListener listener = new TcpListener(2106);
            listener.Start();

            Authd.util.printOut.printOut.show("waiting for client connection...");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // Sets the receive buffer size to 255 bytes.
                client.ReceiveBufferSize = 0xFF;
                Authd.util.printOut.printOut.show("Connection accepted.");
                NetworkStream clientStream = client.GetStream();
                new ClientThread(clientStream);
            }
        }
        public static void Main(string[] args)
        {
            Server server = new Server();
            server.Start();
        }
    }
}
