/*
 * Serves one client connection on its own thread. It sends a fixed initial packet, then reads
 * packets framed by a two-byte little-endian length that counts the header itself. It decrypts
 * each body with a cipher object keyed from the shared server settings and logs the opcode in the
 * first decrypted byte. Every raw and decrypted packet is also written to the console as a hex
 * dump.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;

namespace Authd
{
    public class ClientThread
    {
        /// <summary>
        /// Cipher for this connection, built in the constructor and used by Run to decrypt each
        /// packet body.
        /// </summary>
        private Authd.util.Blowfish bf = null;

        /// <summary>
        /// Nine bytes sent right after the two-byte length when the connection opens, so the whole
        /// initial frame is 11 bytes.
        /// </summary>
        static byte[] _init = new byte[]
        {
            0x00,
            0x9c,
            0x77,  0xed,  0x03,  0x5a,  0x78,  0x00,  0x00
        };

        private NetworkStream connection = null;

        /// <summary>
        /// The key is the ASCII bytes of the configured key string with a NUL byte appended. The
        /// new thread starts at once and runs Run, so the constructor returns immediately and the
        /// caller need not keep the object.
        /// </summary>
        public ClientThread(NetworkStream conn)
        {
            byte[] key = Encoding.ASCII.GetBytes(Authd.util.ServerInfo.ServerInfo.getInstance().getBlowfishKey() + "\0");
            bf = new Authd.util.Blowfish(key);
            connection = conn;
            Thread thread = new Thread(new ThreadStart(Run));
            thread.Start();
        }

        public void Run()
        {
            try
            {
                // 11 is the 2 header bytes plus the 9 bytes of _init, sent low byte first.
                byte[] initLength = { 11, 0 };
                connection.WriteByte(initLength[0]);
                connection.WriteByte(initLength[1]);
                connection.Write(ClientThread._init, 0, ClientThread._init.Length);
                connection.Flush();
                while (true)
                {
                    int lo = connection.ReadByte();
                    int hi = connection.ReadByte();

                    // Low byte first, and the value includes the two header bytes: lo 0x1A, hi
                    // 0x00 gives 26, leaving 24 body bytes.
                    int packetLen = (hi * 256) + lo;

                    // ReadByte returns -1 at end of stream, so a negative high byte means the
                    // client closed, and the length computed above is not used.
                    if (hi < 0)
                    {
                        Authd.util.printOut.printOut.show("[Client Thread] Client terminated the connection.");
                        break;
                    }
                    byte[] incoming = new byte[packetLen];

                    // The header is kept at the front so the dump below shows the whole frame as
                    // received.
                    incoming[0] = (byte)lo;
                    incoming[1] = (byte)hi;
                    int sum = 0, read = 0;
                    // Read may return fewer bytes than requested, so the loop accumulates until
                    // the body is complete. A return of 0 means the stream closed.
                    while ((read != -1) && (sum < packetLen - 2))
                    {
                        read = connection.Read(incoming, 2 + sum, packetLen - 2 - sum);
                        if (read <= 0) break;
                        sum += read;
                    }

                    Authd.util.printOut.printOut.show("Incoming packet length: " + incoming.Length + "\nEncrypted Packet Data:\n");
                    Authd.util.printOut.printOut.show(printData(incoming, incoming.Length));

                    // A short sum means the stream ended partway through the body.
                    if (sum != packetLen - 2)
                    {
                        Authd.util.printOut.printOut.show("[Client Thread] Incomplete Packet is sent to the server, closing connection.");
                        connection.Close();
                        break;
                    }

                    // Only the body after the two length bytes is decrypted.
                    byte[] encrypted = new byte[packetLen - 2];
                    Array.Copy(incoming, 2, encrypted, 0, encrypted.Length);

                    byte[] decrypted = new byte[encrypted.Length];
                    Authd.util.printOut.printOut.show("Decrypted packet data:\n");

                    bf.Decrypt(encrypted, decrypted, 0, 0, decrypted.Length);

                    int opcode = decrypted[0x00] & 0xFF;
                    Authd.util.printOut.printOut.show(printData(decrypted, decrypted.Length));

                    // The recognised opcodes are only logged. The loop then goes on to read the
                    // next packet.
                    switch (opcode)
                    {
                        case 0x00: //RequestAuthLogin
                            Authd.util.printOut.printOut.show("[Client Thread] RequestAuthLogin");
                            break;
                        case 0x01:
                            break;
                        case 0x02:
                            Authd.util.printOut.printOut.show("[Client Thread] RequestServerLogin");
                            break;
                        case 0x05:
                            Authd.util.printOut.printOut.show("[Client Thread] RequestServerList");
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Authd.util.printOut.printOut.show("[Client Thread] Error, closing connection: " + e.Message);
                connection.Close();
            }
            finally
            {
                // Runs on every exit path, including the two breaks out of the loop.
                if (connection != null)
                    connection.Close();
            }
        }

        private void printPacket(byte[] packet)
        {
            int count = 0;
            string txt = "";
            foreach (byte b in packet)
            {
                string val = string.Format("{0:x2}", b);
                txt += ((char)(b & 0xff));
                while (val.Length < 2) val = "0" + val;
                if (count == 16)
                    Authd.util.printOut.printOut.show(val + "\t" + txt);
                else
                    Authd.util.printOut.printOut.show(val + " ");
                count++;
                if (count == 17)
                {
                    count = 0;
                    txt = "";
                }
            }
            Authd.util.printOut.printOut.show("\n");
        }
        /// <summary>
        /// Builds a hex dump of the first len bytes, 16 per row. Each row starts with a 4-digit hex
        /// offset and ends with a text column.
        /// </summary>
        private string printData(byte[] data, int len)
        {
            StringBuilder dump = new StringBuilder();
            int counter = 0;

            for (int i = 0; i < len; i++)
            {
                if (counter % 16 == 0)
                {
                    dump.Append(fillHex(i, 4) + ": ");
                }

                dump.Append(fillHex(data[i] & 0xff, 2) + " ");
                counter++;
                // After the 16th byte of a row, the same 16 bytes are appended again as text.
                if (counter == 16)
                {
                    dump.Append("   ");
                    int text = i - 15;
                    for (int j = 0; j < 16; j++)
                    {
                        int c = data[text++];
                        // Only bytes from 0x20 to 0x7F are shown as characters. All other bytes
                        // appear as '.'.
                        if (c > 0x1f && c < 0x80)
                        {
                            dump.Append((char)c);
                        }
                        else
                        {
                            dump.Append('.');
                        }
                    }
                    dump.Append("\n");
                    counter = 0;
                }
            }
            int rest = data.Length % 16;
            if (rest > 0)
            {
                // Pads a partial last row so its text column lines up. With 20 bytes, rest is 4,
                // so 4 hex groups plus 13 blank groups fill the same 51 characters as a full row.
                for (int i = 0; i < 17 - rest; i++)
                {
                    dump.Append("   ");
                }
                int text = data.Length - rest;
                for (int j = 0; j < rest; j++)
                {
                    int c = data[text++];
                    if (c > 0x1f && c < 0x80)
                    {
                        dump.Append((char)c);
                    }
                    else
                    {
                        dump.Append('.');
                    }
                }
                dump.Append("\n");
            }
            return dump.ToString();
        }

        /// <summary>
        /// Formats at least two hex digits, then left-pads with zeros up to digits: 5 with 4 digits
        /// gives "0005". Longer values are not cut, so 0x1A0 with 2 digits gives "1a0".
        /// </summary>
        private string fillHex(int data, int digits)
        {
            string number = string.Format("{0:x2}", data);

            for (int i = number.Length; i < digits; i++)
                number = "0" + number;
            return number;
        }

        private string getTerminatedString(byte[] data, int offset)
        {
            StringBuilder result = new StringBuilder();
            for (int i = offset; i < data.Length; i++)
            {
                if (data[i] == 0)
                    break;
                result.Append((char)data[i]);
            }
            return result.ToString();
        }
    }
}
