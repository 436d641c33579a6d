using System;
using System.Collections.Generic;
using System.Net;
using Keysight.HiSlip.Client;
using Keysight.HiSlip.Client.Instruments;
using System.Threading;

namespace Keysight.UXM.Platform.CIU
{
    internal class CIUVisaClientManagement : IDisposable
    {
        // list of clients we are managing
        private List<CIUVisaClient> _clients;

        // this is the garbage collection management object for the CIUHiSlipSyncInstrument instances
        // we allocate and use.
        public VisaManagement Management { get; private set; }

        // the timeout to use for socket opens
        private UInt32 TimeoutMs { get; set; }

        private Logger LogInstance { get; set; }


        /// <summary>
        /// constructor. Create the object that keeps track of resource usage and manages their garbage collection
        /// see VisaManagement.cs for a discussion of this
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="timeout"></param>
        /// <param name="logInstance"></param>
        public CIUVisaClientManagement(ref VisaManagement vm, UInt32 timeout, Logger logInstance)
        {
            _clients = new List<CIUVisaClient>();
            Management = vm;
            TimeoutMs = timeout;
            LogInstance = logInstance;
        }

        public bool SupportReestablishmentOnFailure { get; set; }
        public int ReestablishmentTimeoutMilliseconds { get { return 5000; } }

        public bool IsRecoverableSCPIError(int status)
        {
            bool recoverable = false;

            if (status == TIMEOUT_EXPIRED || status == IO_ERROR || status == CONNECTION_LOST)
            {
                // Timeout, I/O error and lost connection count as recoverable only when
                // reestablishment is enabled; every other status is never recoverable.
                recoverable = SupportReestablishmentOnFailure;
            }
            return recoverable;
        }

        internal CIUHiSlipSyncInstrument CreateSyncInstrument(string address, int port, string device, HiSlipTimeParameters timeParams = null)
        {
            HiSlipTimeParameters timing = timeParams;
            if (timeParams == null)
            {
                // Default timing disables socket keep-alive by setting both values to 0 and uses
                // the manager's open timeout as the connect timeout.
                timing = new HiSlipTimeParameters();
                timing.SocketKeepAliveInterval = 0;
                timing.SocketKeepAliveTimeout = 0;
                timing.ConnectTimeout = (int) TimeoutMs;
            }
           
            // The port argument is not used here; every driver is built on HiSlipPort, so callers
            // can only vary address, device and timing.
            return new CIUHiSlipSyncInstrument(new HiSlipDriverSlim(address, HiSlipPort, device, timing), 8, 0);
        }

        // the HiSlip port we use must be 4880 according to the standard. Additionally, we also need 
        // to support older instruments that might not support having the core_int channel open on
        // instrument boot. If a client is holding onto the core_int channel, it will fail.
        internal static UInt16 HiSlipPort { get { return 4880;  } }

        internal const int TIMEOUT_EXPIRED = unchecked((int)0xBFFF0015);
        internal const int IO_ERROR = unchecked((int)0xBFFF003E);
        internal const int CONNECTION_LOST = unchecked((int)0xBFFF00A6);

        /// <summary>
        /// create a new CIU Client to connect to the specified endpoint and communicate using
        /// the command base. The name is simply used in debug output.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="endpoint"></param>
        /// <param name="commandBase"></param>
        /// <param name="debugName"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public CIUVisaClient CreateClient(IPAddress ipAddress, string endpoint, string commandBase, string debugName, Logger logger, int timeout, UInt32 boardId = uint.MaxValue)
        {
            lock (_clients)
            {
                var instrument = CreateSyncInstrument(ipAddress.ToString(), HiSlipPort, endpoint);
                // The client is created before the instrument is given its back reference, and
                // OnConnect does nothing while Client is null.
                var client = new CIUVisaClient(this, commandBase, ref instrument, logger, debugName, timeout);
                // Client and BoardId must be set before the instrument connects so that OnConnect
                // opens the interface on the right board.
                instrument.Client = client;
                instrument.BoardId = boardId;
                _clients.Add(client);

                // and return the new client
                return client;
            }
        }

        /// <summary>
        /// remove this client from the list of objects we are actively managing
        /// </summary>
        /// <param name="client"></param>
        public void RemoveClient(CIUVisaClient client)
        {
            lock(_clients)
            {
                // The list lock is released before Dispose so a slow dispose does not block other
                // clients being created or reestablished.
                _clients.Remove(client);
            }
            client.Dispose();
        }


        public CIUVisaClient.ScpiErrorCodes ReestablishConnection(CIUVisaClient client, int timeoutMilliseconds = 0)
        {
            var status = CIUVisaClient.ScpiErrorCodes.ScpiError;
            var start = DateTime.Now;
            var timeout = new TimeSpan(timeoutMilliseconds * TimeSpan.TicksPerMillisecond);
            do
            {
                // CIUException and VisaException are swallowed so one failed attempt leaves status
                // as ScpiError and the loop can try again; other exception types still propagate.
                try
                {
                    if (client.ReEstablishConnection())
                    {
                        status = client.ReopenInterface();
                    }
                    else
                    {
                        status = CIUVisaClient.ScpiErrorCodes.ScpiError;
                    }
                }
                catch (CIUException)
                {
                }
                catch (VisaException)
                {
                }

                if (timeoutMilliseconds > 0)
                {
                    // Waits 500 ms between attempts only when retrying, so a 5000 ms timeout
                    // allows about ten attempts.
                    System.Threading.Thread.Sleep(500);
                }
            } while ((CIUVisaClient.ScpiErrorCodes.ScpiError == status) && (timeoutMilliseconds > 0) && ((DateTime.Now - start)) < timeout);

            return status;
        }

        public CIUVisaClient.ScpiErrorCodes ReestablishConnections()
        {
            var status = CIUVisaClient.ScpiErrorCodes.NoError;

            lock (_clients)
            {
                // Each client gets one attempt here, since ReestablishConnection is called with
                // its default timeout of 0.
                foreach (var client in _clients)
                {
                    // Stops at the first client that does not return NoError and reports that
                    // status; later clients are not attempted. With no clients the result is
                    // NoError.
                    if (CIUVisaClient.ScpiErrorCodes.NoError != (status = ReestablishConnection(client)))
                    {
                        break;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Interface IDisposable:
        /// </summary>
        /// <returns></returns>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_clients)
                {
                    if (_clients.Count > 0)
                    {
                        LogInstance.Log(LogStatus.Info, "Disposing of {0} VISA clients", _clients.Count);
                    }
                    foreach (var client in _clients)
                    {
                        LogInstance.Log(LogStatus.Info, "Disposing of {0} VISA client", client.Name);
                        client.Dispose();
                    }
                    _clients.Clear();
                }
                // After this the manager cannot be used; later calls that lock or walk _clients
                // would fail on the null list.
                _clients = null;
            }
        }

        /// <summary>
        /// Interface IDisposable:
        /// </summary>
        /// <returns></returns>
        public void Dispose()
        {
            Dispose(true);
        }

        // simple class wrapper around the HiSlip instrument class to add in the
        // "stop" command that the older CIU devices require
        internal class CIUHiSlipSyncInstrument : HiSlipSyncInstrument
        {
            /// <summary>
            /// CreateSyncInstrument passes an inactivity timeout of 0, not the default 350.
            /// </summary>
            public CIUHiSlipSyncInstrument(IHiSlipDriver connection, int cleanOpcMessageRate = 8, int inactivityTimeout = 350) : base(connection, cleanOpcMessageRate, inactivityTimeout)
            {
                Client = null;
                BoardId = uint.MaxValue;
            }

            protected override void OnConnect()
            { 
                // The interface is opened for the owning client on each connect, including
                // reconnects, using the stored BoardId, which defaults to uint.MaxValue.
                if (Client != null)
                {
                    Client.OpenInterface(BoardId);
                }
            }
            protected override void ConfigureOperationResponseEvents()
            {
                // Clears the service request, event status and operation and questionable status
                // enables in one write, with a 4000 ms timeout.
                string configCommand = "*SRE 0; *ESE 0; :STAT:OPER:ENAB 0; :STAT:QUES:ENAB 0";
                base.Connection.Write(configCommand, 4000);
            }

            public CIUVisaClient Client { get; set; }
            public UInt32 BoardId { get; set; }
        }


    }
}
