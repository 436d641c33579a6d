// Stands in for the HiSLIP client library, which is not available here: the synchronous instrument
// the driver derives from. It connects on first use and again after a lost connection.
namespace Keysight.HiSlip.Client.Instruments
{
    using System;
    using System.Text;

    using Keysight.HiSlip.Client.Scpi;

    public class HiSlipSyncInstrument : IDisposable
    {
        private readonly object _exchange = new object();
        private bool _connecting;

        public HiSlipSyncInstrument(IHiSlipDriver connection, int cleanOpcMessageRate, int inactivityTimeout)
        {
            Connection = connection;
            CleanOpcMessageRate = cleanOpcMessageRate;
            InactivityTimeout = inactivityTimeout;
        }

        protected IHiSlipDriver Connection { get; }

        public int CleanOpcMessageRate { get; }

        public int InactivityTimeout { get; }

        public string Address { get { return Connection.Address; } }

        public string Device { get { return Connection.Device; } }

        /// <summary>
        /// Raised when the connection breaks during an exchange.
        /// </summary>
        public event EventHandler Disconnected;

        protected virtual void OnConnect()
        {
        }

        protected virtual void ConfigureOperationResponseEvents()
        {
        }

        public void Command(string command, int timeout)
        {
            Command(Encoding.ASCII.GetBytes(command), timeout);
        }

        public void Command(byte[] command, int timeout)
        {
            Exchange(() => { Connection.Write(command, timeout); return null; });
        }

        public string Query(string query, int timeout)
        {
            return Query(Encoding.ASCII.GetBytes(query), timeout);
        }

        public string Query(byte[] query, int timeout)
        {
            return Exchange(() =>
            {
                Connection.Write(query, timeout);
                return Encoding.ASCII.GetString(Connection.Read(timeout)).TrimEnd('\n', '\r');
            });
        }

        public void Disconnect()
        {
            lock (_exchange)
            {
                Connection.Disconnect();
            }
        }

        public void Dispose()
        {
            Disconnect();
            Connection.Dispose();
        }

        /// <summary>
        /// One exchange at a time; the overridables may exchange on this instrument while it connects.
        /// </summary>
        private string Exchange(Func<string> exchange)
        {
            lock (_exchange)
            {
                if (!Connection.IsConnected && !_connecting)
                {
                    _connecting = true;
                    try
                    {
                        Connection.Connect();
                        ConfigureOperationResponseEvents();
                        OnConnect();
                    }
                    catch
                    {
                        Connection.Disconnect();
                        throw;
                    }
                    finally
                    {
                        _connecting = false;
                    }
                }
                try
                {
                    return exchange();
                }
                catch (SCPIException)
                {
                    Disconnected?.Invoke(this, EventArgs.Empty);
                    throw;
                }
            }
        }
    }
}
