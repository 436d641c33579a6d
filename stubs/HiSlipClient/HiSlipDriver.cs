// Stands in for the HiSLIP client library, which is not available here: only the members the driver
// calls, over real TCP with HiSLIP framing on the synchronous channel.
namespace Keysight.HiSlip.Client
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;

    using Keysight.HiSlip.Client.Scpi;

    /// <summary>
    /// Socket timing of a HiSLIP connection (milliseconds; 0 leaves keep-alive off).
    /// </summary>
    public class HiSlipTimeParameters
    {
        public int SocketKeepAliveInterval { get; set; }
        public int SocketKeepAliveTimeout { get; set; }
        public int ConnectTimeout { get; set; } = 5000;
    }

    /// <summary>
    /// One HiSLIP synchronous channel to a device's sub-address.
    /// </summary>
    public interface IHiSlipDriver : IDisposable
    {
        string Address { get; }
        string Device { get; }
        bool IsConnected { get; }
        void Connect();
        void Write(string message, int timeout);
        void Write(byte[] message, int timeout);
        byte[] Read(int timeout);
        void Disconnect();
    }

    /// <summary>
    /// HiSLIP over TCP: Initialize, then one DataEnd message a command and one a reply.
    /// </summary>
    public class HiSlipDriverSlim : IHiSlipDriver
    {
        private const byte Initialize = 0, InitializeResponse = 1, Data = 6, DataEnd = 7;
        private TcpClient _tcp;
        private NetworkStream _stream;
        private uint _messageId = 0xFFFFFF00;

        public HiSlipDriverSlim(string address, int port, string device, HiSlipTimeParameters timeParameters)
        {
            Address = address;
            Port = port;
            Device = device;
            TimeParameters = timeParameters ?? new HiSlipTimeParameters();
        }

        public string Address { get; }
        public int Port { get; }
        public string Device { get; }
        public HiSlipTimeParameters TimeParameters { get; }
        public bool IsConnected { get { return _stream != null; } }

        public void Connect()
        {
            Disconnect();
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                var connect = tcp.BeginConnect(Address, Port, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(TimeParameters.ConnectTimeout > 0 ? TimeParameters.ConnectTimeout : 5000) || !tcp.Connected)
                {
                    throw new SCPIException(string.Format("Cannot connect to {0}:{1}", Address, Port));
                }
                tcp.EndConnect(connect);
                if (TimeParameters.SocketKeepAliveInterval > 0)
                {
                    tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                }
                _tcp = tcp;
                _stream = tcp.GetStream();
                _messageId = 0xFFFFFF00;
                // Only this synchronous connection is set up; a HiSLIP client also opens a second
                // connection with AsyncInitialize and the session ID from the response, which this
                // stub never does.
                Send(Initialize, 0x01000000u | ('X' << 8) | 'X', Encoding.ASCII.GetBytes(Device), TimeParameters.ConnectTimeout);
                if (Receive(TimeParameters.ConnectTimeout, out _) != InitializeResponse)
                {
                    throw new SCPIException("HiSLIP initialize refused by " + Address);
                }
            }
            catch (Exception ex) when (!(ex is SCPIException))
            {
                Disconnect();
                tcp.Close();
                throw new SCPIException(string.Format("Cannot connect to {0}:{1} {2}", Address, Port, Device), ex);
            }
            catch
            {
                Disconnect();
                tcp.Close();
                throw;
            }
        }

        public void Write(string message, int timeout)
        {
            Write(Encoding.ASCII.GetBytes(message), timeout);
        }

        public void Write(byte[] message, int timeout)
        {
            Send(DataEnd, _messageId, message, timeout);
            _messageId += 2;
        }

        public byte[] Read(int timeout)
        {
            var reply = new MemoryStream();
            byte type;
            do
            {
                type = Receive(timeout, out byte[] payload);
                reply.Write(payload, 0, payload.Length);
            }
            while (type == Data);
            if (type != DataEnd)
            {
                throw new SCPIException(string.Format("Unexpected HiSLIP message {0} from {1}", type, Address));
            }
            return reply.ToArray();
        }

        public void Disconnect()
        {
            _stream?.Dispose();
            _tcp?.Close();
            _stream = null;
            _tcp = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        private void Send(byte type, uint parameter, byte[] payload, int timeout)
        {
            var header = new byte[16 + payload.Length];
            header[0] = (byte)'H';
            header[1] = (byte)'S';
            header[2] = type;
            WriteBigEndian(header, 4, parameter, 4);
            WriteBigEndian(header, 8, (ulong)payload.Length, 8);
            Array.Copy(payload, 0, header, 16, payload.Length);
            var stream = Stream();
            stream.WriteTimeout = timeout > 0 ? timeout : System.Threading.Timeout.Infinite;
            try
            {
                stream.Write(header, 0, header.Length);
            }
            catch (IOException ex)
            {
                Disconnect();
                throw new SCPIException("Connection to " + Address + " lost", ex);
            }
        }

        private byte Receive(int timeout, out byte[] payload)
        {
            var header = ReadExactly(16, timeout);
            if (header[0] != 'H' || header[1] != 'S')
            {
                Disconnect();
                throw new SCPIException("Bad HiSLIP header from " + Address);
            }
            ulong length = 0;
            for (int i = 8; i < 16; i++)
            {
                length = (length << 8) | header[i];
            }
            payload = ReadExactly((int)length, timeout);
            return header[2];
        }

        private byte[] ReadExactly(int count, int timeout)
        {
            var stream = Stream();
            var data = new byte[count];
            stream.ReadTimeout = timeout > 0 ? timeout : System.Threading.Timeout.Infinite;
            for (int offset = 0; offset < count;)
            {
                int read;
                try
                {
                    read = stream.Read(data, offset, count - offset);
                }
                catch (IOException ex) when (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
                {
                    // the reply may still come: drop the connection so that it is not taken for the next one
                    Disconnect();
                    throw new TimeoutException(string.Format("No reply from {0} {1} in {2} ms", Address, Device, timeout), ex);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    Disconnect();
                    throw new SCPIException("Connection to " + Address + " lost", ex);
                }
                if (read == 0)
                {
                    Disconnect();
                    throw new SCPIException("Connection to " + Address + " closed");
                }
                offset += read;
            }
            return data;
        }

        private NetworkStream Stream()
        {
            return _stream ?? throw new SCPIException("Not connected to " + Address);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, ulong value, int size)
        {
            for (int i = size - 1; i >= 0; i--, value >>= 8)
            {
                buffer[offset + i] = (byte)value;
            }
        }
    }
}

namespace Keysight.HiSlip.Client.Scpi
{
    using System;

    /// <summary>
    /// A SCPI exchange failed (connection lost or refused).
    /// </summary>
    public class SCPIException : Exception
    {
        public SCPIException(string message) : base(message)
        {
        }

        public SCPIException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
