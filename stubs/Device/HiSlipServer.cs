// Stands in for the unit: the HiSLIP server side (synchronous channel), routing each session by
// its sub-address.
namespace CIUStandIn
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;

    public partial class Unit
    {
        /// <summary>
        /// Gives the session that answers a HiSLIP sub-address, or null for an unknown one.
        /// </summary>
        internal Session CreateSession(string subAddress)
        {
            switch (subAddress)
            {
                case "hislipHWCTRLSTAT":
                    return new ControlSession(this);
                case "hislipCHCARD":
                    return new ChannelCardSession(this);
                case "hislipLOCARD":
                    return new LegacyLoSession(this);
                case "hislipDDSLO":
                    return new DdsSession(this);
                default:
                    return null;
            }
        }

        private void ServeHiSlip(TcpClient client)
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            byte type = ReadMessage(stream, out uint parameter, out byte[] payload);
            // Only an Initialize message (type 0) opens a session in this stub. An AsyncInitialize
            // for the asynchronous channel, or an unknown sub-address, closes the connection
            // without a message, whereas a HiSLIP server answers the AsyncInitialize or sends an
            // error.
            Session session = type == 0 ? CreateSession(Encoding.ASCII.GetString(payload)) : null;
            if (session == null)
            {
                return;
            }
            // Every connection gets protocol version 1.0 and session ID 1 in this stub, unlike a
            // HiSLIP server, which gives each session its own ID.
            WriteMessage(stream, 1, 0x01000000u | 1, new byte[0]);
            while (true)
            {
                type = ReadMessage(stream, out parameter, out payload);
                // Each Data (6) message is run as a whole command here rather than buffered until
                // DataEnd (7) as HiSLIP does, and every other message type is dropped without a
                // reply.
                if (type != 7 && type != 6)
                {
                    continue;
                }
                SplitBlock(payload, out string text, out byte[] block);
                string reply;
                lock (Sync)
                {
                    Record(text);
                    reply = session.Handle(text.Trim(), block);
                }
                if (text.Contains("?"))
                {
                    WriteMessage(stream, 7, parameter, Encoding.ASCII.GetBytes((reply ?? "1") + "\n"));
                }
            }
        }

        /// <summary>
        /// Splits `text#<d><len><bytes>\n` into the text and the block (null when there is none).
        /// </summary>
        internal static void SplitBlock(byte[] payload, out string text, out byte[] block)
        {
            block = null;
            for (int i = 0; i + 1 < payload.Length; i++)
            {
                if (payload[i] == '#' && payload[i + 1] >= '1' && payload[i + 1] <= '9')
                {
                    int digits = payload[i + 1] - '0';
                    int length = int.Parse(Encoding.ASCII.GetString(payload, i + 2, digits));
                    block = new byte[length];
                    Array.Copy(payload, i + 2 + digits, block, 0, length);
                    text = Encoding.ASCII.GetString(payload, 0, i);
                    return;
                }
            }
            text = Encoding.ASCII.GetString(payload).TrimEnd('\n', '\r');
        }

        private static byte ReadMessage(NetworkStream stream, out uint parameter, out byte[] payload)
        {
            var header = ReadExactly(stream, 16);
            if (header[0] != 'H' || header[1] != 'S')
            {
                throw new IOException("not HiSLIP");
            }
            parameter = (uint)(header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7]);
            ulong length = 0;
            for (int i = 8; i < 16; i++)
            {
                length = (length << 8) | header[i];
            }
            payload = ReadExactly(stream, (int)length);
            return header[2];
        }

        private static void WriteMessage(NetworkStream stream, byte type, uint parameter, byte[] payload)
        {
            var message = new byte[16 + payload.Length];
            message[0] = (byte)'H';
            message[1] = (byte)'S';
            message[2] = type;
            for (int i = 0; i < 4; i++)
            {
                message[4 + i] = (byte)(parameter >> (24 - 8 * i));
            }
            for (int i = 0; i < 8; i++)
            {
                message[8 + i] = (byte)((ulong)payload.Length >> (56 - 8 * i));
            }
            Array.Copy(payload, 0, message, 16, payload.Length);
            stream.Write(message, 0, message.Length);
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var data = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = stream.Read(data, offset, count - offset);
                if (read == 0)
                {
                    throw new IOException("closed");
                }
                offset += read;
            }
            return data;
        }
    }
}
