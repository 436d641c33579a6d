using System;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// LO distribution module
    /// </summary>
    public interface ICIULODistributionModule : ICIULoCard, ICIULoCardEvents, IDisposable
    {
        /// <summary>
        /// PCB revision
        /// </summary>
        string BoardRevision { get; }

        /// <summary>
        /// Select distribution mode
        /// </summary>
        /// <param name="mode">distribution mode</param>
        void SetDistributionMode(DistributionMode mode);

        /// <summary>
        /// Current distribution mode
        /// </summary>
        DistributionMode CurrentDistributionMode { get; }
    }
}
