namespace Keysight.UXM.Platform.CIU
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;


    using Microsoft.Win32;

    /// <summary>
    /// CIU Driver Controller Implementation
    /// </summary>
    public sealed class CIUDriver : ICIUDriver, ICIUDriverEvents, IDisposable
    {
        private Mutex _driverInstance;
        private Logger _logger = null;
        private LoggerClient _loggerClient = null;
        private Dictionary<IPAddress, CIUManagement> _dictionaryCIUs = null;
        private VisaManagement _visaManagement = null;
        private VisaManagement Visa
        {
            get { return _visaManagement; }
            set { _visaManagement = value; }
        }

        /// <summary>
        /// Describes the type of a tool connected to a UXM NR front end
        /// </summary>
        public string ClientName { get; private set; }

        /// <summary>
        /// Define log directory
        /// </summary>
        public static string LogDirectory { get; set; }

        /// <summary>
        /// Define log file name
        /// </summary>
        public static string LogFileName { get; set; }

        /// <summary>
        /// Limit log file(s) size
        /// </summary>
        public static bool LimitLogFile { get; set; }

        /// <summary>
        /// Capacity of a log file (Bytes)
        /// </summary>
        public static ulong MaximumLogFileSizeBytes { get; set; }

        /// <summary>
        /// Maximum number of log files allowed. A value of zero makes the logging use a single file, without rolling the log file and the 
        /// ability to maintain a large historical timeline
        /// </summary>
        public static uint MaximumLogFiles { get; set; }

        private uint DefaultVISAConnectionTOMilliseconds { get { return 5000; } } // (ms)

        static CIUDriver()
        {
            // These statics are read when an instance is constructed, so changes only affect
            // drivers created afterwards.
            LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tessaro");
            LogFileName = null;
            LimitLogFile = false;
            // 104857600 bytes is 100 MiB per log file.
            MaximumLogFileSizeBytes = 104857600;
            MaximumLogFiles = 10;
        }

        private uint _visaConnectionTimeoutMs = 5000;

        /// <summary>
        /// Logging configuration
        /// </summary>
        public LoggingOptions[] Options
        {
            get { return _logger.Options; }
        }

        /// <summary>
        /// Configuration of VISA connection timeout (normally left at default of 5000 ms)
        /// </summary>
        public uint VISAConnectionTimeoutMilliseconds
        {
            get { return _visaConnectionTimeoutMs; }
            set { _visaConnectionTimeoutMs = value; }
        }

        /// <summary>
        /// Check network connectivity of a CIU before connecting
        /// </summary>
        public bool CheckNetworkConnectivity { get; set; }

        /// <summary>
        /// Retry VISA connections to a CIU
        /// </summary>
        public bool SupportVISARetry { get; set; }

        /// <summary>
        /// Capture the log output
        /// </summary>
        public event CIULogEventHandler Log;

        /// <summary>
        /// Initializes a new instance of the <see cref="CIUDriver"/> class.
        /// Interface to CIU driver functionality
        /// </summary>
        /// <param name="client">Client system type</param>
        /// <param name="logOptions">Logging configuration</param>
        public CIUDriver(string client, params LoggingOptions[] logOptions)
        {
            // Driver assembly binary location
            string file = Assembly.GetAssembly(typeof(CIUDriver)).Location;

            bool initiallyOwned;
            // Creating the named mutex with initial ownership makes this a machine-wide
            // single-instance guard; a second driver in any process sees initiallyOwned false and
            // the constructor throws before any logger or registry work happens.
            _driverInstance = new Mutex(true, "CIUDriver_43D0C13D53A042D8977AA85EFCE4CECA", out initiallyOwned);
            if (!initiallyOwned)
            {
                _driverInstance.Close();
                throw new CIUException("There should only be one active CIUDriver instance!");
            }

            if (logOptions == null || logOptions.Length == 0)
            {
                // With no options given, the logger gets a one-element array holding a default
                // LoggingOptions value.
                logOptions = new LoggingOptions[1];
            }

            // Start from the configured log file size limit option
            bool limitLogFile = LimitLogFile;
            {
                // Override with registry value if present
                int valRegistry;
                // The registry can only flip the configured option: when limiting is off, a
                // positive "LimitLogFileSize" turns it on; when limiting is on, a positive
                // "DontLimitLogSize" turns it off. A missing value or one of zero or less leaves
                // the configured choice unchanged.
                if (!limitLogFile)
                {
                    if (Helpers.ReadE770RegValue("LimitLogFileSize", out valRegistry))
                    {
                        if (valRegistry > 0)
                        {
                            limitLogFile = true;
                        }
                    }
                }
                else
                {
                    if (Helpers.ReadE770RegValue("DontLimitLogSize", out valRegistry))
                    {
                        if (valRegistry > 0)
                        {
                            limitLogFile = false;
                        }
                    }
                }
            }

            // Create log file
            client = client.Replace('-', '_');
            // Dashes, spaces and colons in the client name become underscores, so "Tool A:1"
            // yields the log file "CIU_Tool_A_1.log" and the same sanitised name is used as the
            // client name.
            client = client.Replace(' ', '_');
            client = client.Replace(':', '_');
            string logfile;
            // A LogFileName set beforehand replaces the per-client name, but the file is still
            // placed under LogDirectory.
            if (LogFileName == null)
            {
                logfile = Path.Combine(LogDirectory, string.Format("CIU_{0}.log", client));
            }
            else
            {
                logfile = Path.Combine(LogDirectory, LogFileName);
            }
            try
            {
                _logger = new Logger(client, logfile, limitLogFile, MaximumLogFiles, MaximumLogFileSizeBytes, logOptions);
            }
            catch
            {
                // e.g. the log file cannot be made: the single-instance mutex is released, so that
                // a later driver can start
                Dispose();
                throw;
            }
            _logger.Logging += _logger_Logging;
            _loggerClient = new LoggerClient(_logger, client);

            _dictionaryCIUs = new Dictionary<IPAddress, CIUManagement>();

            ClientName = client;

            // Report the VISA connection time-outs configured in the registry
            try
            {
                // The key is opened in the view that matches the operating system's bitness, so a
                // 32-bit process on a 64-bit system still reads the 64-bit hive.
                string strKey = @"SOFTWARE\Agilent\IO Libraries\CurrentVersion\INTF0";
                RegistryKey baseKey;
                if (Environment.Is64BitOperatingSystem)
                {
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                // Any failure here, such as a missing key or value, a non-numeric string or a
                // value too large for a uint, is swallowed, so the time-out report is simply left
                // out and construction carries on.
                if (baseKey != null)
                {
                    RegistryKey visaKey = baseKey.OpenSubKey(strKey);
                    string strConnectTO = (string)visaKey.GetValue("ConnectTimeoutMs");
                    string strLanDeltaMs = (string)visaKey.GetValue("LanDeltaMs");
                    uint connectTO = UInt32.Parse(strConnectTO);
                    uint lanDeltaTO = UInt32.Parse(strLanDeltaMs);
                    // Either time-out reaching the 5000 ms default, for example a connection
                    // time-out of 5000 with a LAN delta of 200, logs a warning instead of an info
                    // line.
                    if (connectTO >= DefaultVISAConnectionTOMilliseconds || lanDeltaTO >= DefaultVISAConnectionTOMilliseconds)
                    {
                        _logger.Log(LogStatus.Warning, "VISA long connection time-outs: Connection {0} ms, LAN Delta {1} ms", connectTO, lanDeltaTO);
                    }
                    else
                    {
                        _logger.Log(LogStatus.Info, "VISA connection time-outs: Connection {0} ms, LAN Delta {1} ms", connectTO, lanDeltaTO);
                    }
                }
            }
            catch (Exception)
            {
            }

            VisaManagement.GetInstance(_loggerClient.LogInstance, out _visaManagement);

            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(file);

            _logger.Log(LogStatus.Info, "Created new instance of CIUDriver for client '{0}' (driver {1})", client, fvi.FileVersion);
            _logger.Log(LogStatus.Info, "Driver using HiSLIP library for communications");
            // Only the registry turning limiting on is written back to the static LimitLogFile, so
            // later instances start limited; a registry override that turns limiting off is used
            // for this logger but never stored.
            if (limitLogFile && !LimitLogFile)
            {
                // Overridden by registry!
                _logger.Log(LogStatus.Warning, "Registry override log file size limit option");
                LimitLogFile = limitLogFile;
            }
        }

        /// <summary>
        /// Get Instance of CIU
        /// </summary>
        /// <param name="ip">IP Address of CIU</param>
        /// <returns>Interface to new instance of ICIUManagement, or already instantiated reference</returns>
        public ICIUManagement CreateInstance(IPAddress ip)
        {
            _loggerClient.Log(LogStatus.ApiEnter, "CIUDriver.CreateInstance({0})", ip);

            ICIUManagement rc = null;

            // Synchronization
            lock (_dictionaryCIUs)
            {
                if (_dictionaryCIUs.ContainsKey(ip))
                {
                    rc = _dictionaryCIUs[ip];
                }
                else
                {
                    // The time-out, connectivity check and retry settings are copied in at
                    // creation; later changes to these properties do not reach a handler that is
                    // already in the map.
                    CIUManagement newMgr = new CIUManagement(this, ip, _loggerClient.LogInstance, Visa, (int)VISAConnectionTimeoutMilliseconds, CheckNetworkConnectivity, SupportVISARetry);
                    rc = newMgr;
                    _dictionaryCIUs[ip] = newMgr;
                }
            }

            _loggerClient.Log(LogStatus.ApiExit, "CIUDriver.CreateInstance()");
            return rc;
        }

        /// <summary>
        /// Remove a client instance, following close of the instrument connection established
        /// This allows a re-use of the allocated managed instance memory
        /// </summary>
        /// <param name="instance">Client instance to be removed</param>
        public void RemoveInstance(ICIUManagement instance)
        {
            _loggerClient.Log(LogStatus.ApiEnter, "CIUDriver.RemoveInstance({0})", instance.Address);
            // Removal is keyed by the instance's address, so removing an address that is already
            // gone only logs an info line.
            lock (_dictionaryCIUs)
            {
                if (_dictionaryCIUs.ContainsKey(instance.Address))
                {
                    _loggerClient.Log(LogStatus.Info, "Removing client instance {0}", instance.Address);
                    _dictionaryCIUs.Remove(instance.Address);
                }
                else
                {
                    _loggerClient.Log(LogStatus.Info, "Client instance {0} already removed", instance.Address);
                }
            }
            _loggerClient.Log(LogStatus.ApiExit, "CIUDriver.RemoveInstance()");
        }

        /// <summary>
        /// Make an entry in the INfW logs using the underlying driver log file
        /// </summary>
        /// <param name="status">Log status</param>
        /// <param name="fmt">Format string</param>
        /// <param name="args">Format string arguments</param>
        public void ApplicationLogEntry(LogStatus status, string fmt, params object[] args)
        {
            // Log entries made after Dispose are silently dropped, because the logger reference is
            // null by then.
            if (_logger != null)
            {
                _logger.Log(status, fmt, args);
            }
        }

        /// <summary>
        /// Reboot a unit through its terminal and confirm it comes back up
        /// </summary>
        /// <param name="ip">IP Address of the unit</param>
        /// <param name="durationMilliseconds">Time to wait after the reboot before reconnecting</param>
        public void ForceUnitReboot(IPAddress ip, UInt16 durationMilliseconds)
        {
            _loggerClient.Log(LogStatus.ApiEnter, "CIUDriver.ForceUnitReboot({0})", ip);

            LinuxTerminal linux = new LinuxTerminal(ip, "root", "<password>");
            linux.LogEvent += Linux_LogEvent;
            linux.Connect();
            TimeSpan up;
            linux.Uptime(out up);
            _loggerClient.Log(LogStatus.Info, "Unit up {0} prior to reboot", up);
            linux.Reboot(3);
            // Default wait of 10 seconds when no duration is given
            if (UInt16.MaxValue == durationMilliseconds) durationMilliseconds = 10 * 1000;
            Thread.Sleep(durationMilliseconds);

            bool rebooted = false;

            // Retrying to connect
            for (int i = 0; i < 3 && !rebooted; i++)
            {
                try
                {
                    linux.Connect();
                    linux.Uptime(out up);
                    _loggerClient.Log(LogStatus.Info, "Unit up {0} after reboot", up);
                    rebooted = true;
                }
                catch (SocketException /*ignored*/)
                {
                    // maybe not yet up...
                    Thread.Sleep(5000);
                }
            }

            // The terminal is disconnected only after a confirmed reboot; when the confirmation
            // fails the error is logged and no exception is raised.
            if (rebooted)
            {
                linux.Disconnect();
            }
            else
            {
                _loggerClient.Log(LogStatus.Error, "Failed to reboot/confirm reboot!");
            }

            linux.LogEvent -= Linux_LogEvent;


            _loggerClient.Log(LogStatus.ApiExit, "CIUDriver.ForceUnitReboot()");
        }

        /// <summary>
        /// Are we using the IS HiSLIP implementation?
        /// </summary>
        public static bool UsingInstrumentServicesHiSlip
        {
            get { return true; /* force */ }
        }

        private void Linux_LogEvent(LogGeneration.LogStatus status, string info)
        {
            // converting to driver log status type!
            LogStatus driverStatus;
            // Only Info, Error and Warning are mapped to the driver's status type; any other value
            // from the terminal throws.
            switch (status)
            {
                case LogGeneration.LogStatus.Info:
                    driverStatus = LogStatus.Info;
                    break;
                case LogGeneration.LogStatus.Error:
                    driverStatus = LogStatus.Error;
                    break;
                case LogGeneration.LogStatus.Warning:
                    driverStatus = LogStatus.Warning;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unexpected value for LogGeneration.LogStatus!");
            }

            _loggerClient.Log(driverStatus, info);
        }

        private void _logger_Logging(object sender, CIULogEventArgs args)
        {
            // The null-conditional call makes a log line with no subscribers a no-op.
            Log?.Invoke(this, args);
        }

        #region IDisposable Support

        /// <summary>
        /// Release the driver resources
        /// </summary>
        public void Dispose()
        {
            if (_visaManagement != null)
            {
                _visaManagement.Dispose();
                _visaManagement = null;
            }

            if (_logger != null)
            {
                _logger.Dispose();
                _logger = null;
            }

            if (_driverInstance != null)
            {
                _driverInstance.ReleaseMutex();
                _driverInstance.Close();
                _driverInstance.Dispose();
                _driverInstance = null;
            }
        }
        #endregion
    }
}
