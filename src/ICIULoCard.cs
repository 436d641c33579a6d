using System;

namespace Keysight.UXM.Platform.CIU
{    
    /// <summary>
    /// LOClockStatusArgs carries the new status and the card that raised it.
    /// </summary>
    public delegate void CIULOClockStatusEventHandler(object sender, LOClockStatusArgs e);

    #region Interface
    /// <summary>
    /// LO source card. Frequency is given in both MHz and Hz, so the Hz form keeps precision below
    /// 1 MHz.
    /// </summary>
    public interface ICIULoCard : ICIULoCardEvents, IDisposable
    {
        /// <summary>
        /// Is Configured
        /// </summary>
        bool Configured { get; }

        /// <summary>
        /// Selected LO
        /// </summary>
        LoOscillator SelectedLO { get; }
        /// <summary>
        /// LO Frequency calculated
        /// </summary>
        uint FrequencyMHz { get; }
        /// <summary>
        /// LO Frequency calculated
        /// </summary>
        ulong FrequencyHz { get; }

        /// <summary>
        /// Configure LO source
        /// </summary>
        /// <param name="oscillator">active source indication</param>
        /// <param name="loFrequencyMHz">desired frequency to have the source's internal PLL configured</param>
        void Configure(LoOscillator oscillator, uint loFrequencyMHz);

        /// <summary>
        /// Query specific LO frequency ranges
        /// </summary>
        /// <param name="oscillator">for specified oscialltor</param>
        /// <returns></returns>
        uint GetLOMinimumFrequencyMHz(LoOscillator oscillator);
        /// <summary>
        /// Together with the minimum this bounds loFrequencyMHz for Configure.
        /// </summary>
        uint GetLOMaximumFrequencyMHz(LoOscillator oscillator);

        /// <summary>
        /// Query specific LO frequency ranges
        /// </summary>
        /// <param name="oscillator">for specified oscialltor</param>
        /// <returns></returns>
        ulong GetLOMinimumFrequencyHz(LoOscillator oscillator);
        ulong GetLOMaximumFrequencyHz(LoOscillator oscillator);

        /// <summary>
        /// LO card details including serial number and firmware revision.
        /// Before configure returns details of factory default oscillator
        /// </summary>
        Keysight.InstrumentServices.Common.Domain.LoCard Data { get; }

        /// <summary>
        /// Serial number.
        /// Before configure returns factory default oscillator type
        /// </summary>
        string Serial { get; }
        /// <summary>
        /// Part number.
        /// </summary>
        string PartNumber { get; }
        /// <summary>
        /// Firmware version.
        /// </summary>
        string FWRevision { get; }
        /// <summary>
        /// Clock stable indicating valid LO signal
        /// </summary>
        bool ClockLocked { get; }
        /// <summary>
        /// IP address
        /// </summary>
        string Address { get; }
        /// <summary>
        /// Oscillator types supported by instance
        /// </summary>
        LoOscillator[] SupportedLO { get; }

        /// <summary>
        /// Frequency planning
        /// </summary>
        /// <param name="requiredRfMHz">frequency to determine plan for</param>
        /// <param name="plan">frequency planning structure</param>
        void GetFrequencyPlanInformation(uint requiredRfMHz, out IFrequencyPlan plan);
    }
    #endregion

    #region Events
    public interface ICIULoCardEvents
    {
        /// <summary>
        /// Fires on loss of clock signal.
        /// </summary>
        event CIULOClockStatusEventHandler ClockStatusChanged;
    }
    #endregion
}
