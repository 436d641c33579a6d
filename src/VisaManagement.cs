namespace Keysight.UXM.Platform.CIU
{
    using System;

    /// <summary>
    /// Keeps track of the HiSLIP resources the driver allocates: one instance a process, handed out
    /// by GetInstance and released by Dispose.
    /// </summary>
    internal sealed class VisaManagement : IDisposable
    {
        private static readonly object _instanceLock = new object();
        private static VisaManagement _instance;

        private VisaManagement()
        {
        }

        /// <summary>
        /// Gives the process's instance, creating it on first use.
        /// </summary>
        public static void GetInstance(Logger logInstance, out VisaManagement instance)
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new VisaManagement();
                    logInstance.Log(LogStatus.Info, "VISA resource management created");
                }
                instance = _instance;
            }
        }

        public void Dispose()
        {
            lock (_instanceLock)
            {
                if (_instance == this)
                {
                    _instance = null;
                }
            }
        }

        /// <summary>
        /// Text of the VISA status codes the driver reports.
        /// </summary>
        public static class VisaStatusCodes
        {
            public static string LookupError(int status)
            {
                switch (status)
                {
                    case CIUVisaClientManagement.TIMEOUT_EXPIRED:
                        return "Timeout expired before operation completed";
                    case CIUVisaClientManagement.IO_ERROR:
                        return "I/O error";
                    case CIUVisaClientManagement.CONNECTION_LOST:
                        return "Connection lost";
                    default:
                        return "Unknown status";
                }
            }
        }
    }
}
