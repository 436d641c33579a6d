/*
 * Immutable event data for one log entry: a timestamp, a status level and a message text, all
 * fixed at construction.
 */
using System;

namespace Keysight.UXM.Platform.CIU
{
    public class CIULogEventArgs : EventArgs
    {
        public CIULogEventArgs(DateTime eventTime, LogStatus status, string info)
        {
            this.EventTime = eventTime;
            this.Status = status;
            // A null info is kept as null, since no check is made.
            this.Message = info;
        }

        public DateTime EventTime
        {
            get;
            private set;
        }

        public LogStatus Status
        {
            get;
            private set;
        }

        public string Message
        {
            get;
            private set;
        }
    }
}
