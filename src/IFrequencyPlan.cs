namespace Keysight.UXM.Platform.CIU
{
    public interface IFrequencyPlan
    {
        /// <summary>
        /// Frequency planning required bandwidth
        /// </summary>
        uint BandwidthMHz { get; }
        /// <summary>
        /// Can be used within suggested frequency planning range
        /// </summary>
        /// <param name="frequency"></param>
        /// <returns></returns>
        bool IsRFInRange(uint frequency);
        /// <summary>
        /// Start and stop bound the RF range that IsRFInRange accepts around the centre.
        /// </summary>
        uint RFCentreFrequencyMHz { get; }
        uint RFStartFrequencyMHz { get; }
        uint RFStopFrequencyMHz { get; }

        uint IFFrequencyMHz { get; }

        LoOscillator LO { get; }
        uint LOFrequencyMHz { get; }

        ConnectionOption[] TxPathOptions { get; }
        ConnectionOption[] RxPathOptions { get; }
    }
}
