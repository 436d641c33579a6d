using System;
using System.Net;

namespace Keysight.UXM.Platform.CIU
{    
    /// <summary>
    /// CIU Option diagnostic logging feature
    /// </summary>
    public enum LoggingOptions
    {
        /// <summary>
        /// Explicit 0 so the default option is logging to a text file.
        /// </summary>
        LogToTextFile = 0,
        LogEvent,
        LogToConsole,
        LogAppend
    }

    /// <summary>
    /// Diagnostic log
    /// </summary>
    public enum LogStatus
    {
        Info,
        Warning,
        Error,
        Debug,
        Exception,
        ApiEnter,
        ApiExit,
        Scpi
    };

    #region Interface
    /// <summary>
    /// Instrument driver instance
    /// </summary>
    public interface ICIUDriver : ICIUDriverEvents, IDisposable
    {
        /// <summary>
        /// ID of client using the CIU driver
        /// </summary>
        string ClientName { get; }

        /// <summary>
        /// Creates a driver instance for a remote CIU ip address.
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        ICIUManagement CreateInstance(IPAddress ip);
        /// <summary>
        /// Removes driver instance
        /// </summary>
        /// <param name="instance"></param>
        void RemoveInstance(ICIUManagement instance);

        /// <summary>
        /// Diagnostic logging options
        /// </summary>
        LoggingOptions[] Options { get; }
        /// <summary>
        /// The connection settings apply to instances made afterwards by CreateInstance.
        /// </summary>
        uint VISAConnectionTimeoutMilliseconds { get; set; }
        bool CheckNetworkConnectivity { get; set; }
        bool SupportVISARetry { get; set; }
        void ApplicationLogEntry(LogStatus status, string fmt, params object[] args);
        /// <summary>
        /// The default of 65535 is the largest value a ushort can hold.
        /// </summary>
        void ForceUnitReboot(IPAddress ip, ushort durationMilliseconds = ushort.MaxValue);
    }
    #endregion

    #region Events
    public delegate void CIULogEventHandler(object sender, CIULogEventArgs args);

    public interface ICIUDriverEvents
    {
        event CIULogEventHandler Log;
    }
    #endregion
}
