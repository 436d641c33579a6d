using System;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Raised when the LO signal level crosses its threshold on one channel card.
    /// </summary>
    public class CIULOSignalEvent : EventArgs
    {
        public enum EventType
        {
            /// <summary>
            /// Incoming pulse has dropped below the expected threshold.
            /// </summary>
            BelowThreshold,

            /// <summary>
            /// Pulse has be detected.
            /// </summary>
            AboveThreshold
        }

        /// <summary>
        /// Internal constructor, so only this assembly raises these events. Reading and Threshold
        /// are both in volts, which lets them be compared directly.
        /// </summary>
        internal CIULOSignalEvent(EventType type, uint channelCardId, double reading, double threshold)
        {
            this.Type = type;
            this.ChannelCardId = channelCardId;
            this.Reading = reading;
            this.Threshold = threshold;
        }

        /// <summary>
        /// Event type.
        /// </summary>
        public EventType Type
        {
            get;
            private set;
        }

        /// <summary>
        /// Channel Card Id.
        /// </summary>
        public uint ChannelCardId
        {
            get;
            private set;
        }

        /// <summary>
        /// Reading (in volts).
        /// </summary>
        public double Reading
        {
            get;
            private set;
        }

        /// <summary>
        /// Threshold (in volts).
        /// </summary>
        public double Threshold
        {
            get;
            private set;
        }
    }
}
