using System;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Frequency plan for one converter setting: an RF window of fixed width around a centre, with
    /// the LO that maps it to the IF and the Tx and Rx path options to switch in.
    /// </summary>
    public class FrequencyPlan : IFrequencyPlan
    {
        public FrequencyPlan(uint rfCenter, LoOscillator lo, uint loFreq, ConnectionOption[] txOptions, ConnectionOption[] rxOptions)
        {
            this.RFCentreFrequencyMHz = rfCenter;
            this.LO = lo;
            this.LOFrequencyMHz = loFreq;
            this.TxPathOptions = txOptions;
            this.RxPathOptions = rxOptions;
            // Unsigned subtraction, so this assumes the LO sits above the RF centre; an LO below
            // it wraps to a very large value instead of going negative.
            this.IFFrequencyMHz = loFreq - rfCenter;
            // Window is half-open around the centre. With centre 3500 and 800 MHz bandwidth, start
            // is 3100 and stop is 3899, so exactly 800 integer MHz values are in range.
            this.RFStartFrequencyMHz = RFCentreFrequencyMHz - this.BandwidthMHz / 2;
            // The -1 keeps the stop inclusive while the span stays at BandwidthMHz values;
            // IsRFInRange tests both ends inclusively.
            this.RFStopFrequencyMHz = RFCentreFrequencyMHz + (this.BandwidthMHz / 2 - 1);
        }

        /// <summary>
        /// Lets internal callers give explicit start and stop, for instance a window narrower than
        /// the full bandwidth. Nothing here checks that start &lt;= stop or that the centre lies
        /// inside.
        /// </summary>
        internal FrequencyPlan(uint rfCenter, uint start, uint stop, LoOscillator lo, uint loFreq, ConnectionOption[] txOptions, ConnectionOption[] rxOptions)
        {
            this.RFCentreFrequencyMHz = rfCenter;
            this.LO = lo;
            this.LOFrequencyMHz = loFreq;
            this.TxPathOptions = txOptions;
            this.RxPathOptions = rxOptions;
            this.IFFrequencyMHz = loFreq - rfCenter;
            this.RFStartFrequencyMHz = start;
            this.RFStopFrequencyMHz = stop;
        }



        /// <summary>
        /// Flag to indicate stop is earlier than centre plus bwMHz/2
        /// </summary>
        private bool IsPartial
        {
            get
            {
                // True when the window holds fewer than BandwidthMHz integer MHz values.
                return (RFStopFrequencyMHz - RFStartFrequencyMHz + 1) < this.BandwidthMHz;
            }
        }

        /// <summary>
        /// Bandwidth in fixed 800MHz
        /// </summary>
        public uint BandwidthMHz
        {
            get
            {
                return 800;
            }
        }

        /// <summary>
        /// Check if in frequency range
        /// </summary>
        /// <param name="frequency">Frequency in MHz</param>
        /// <returns>True if in range</returns>
        public bool IsRFInRange(uint frequency)
        {
            bool rv = false;

            // Both bounds are inclusive, which matches the stop frequency computed in the public
            // constructor.
            if (frequency >= RFStartFrequencyMHz && frequency <= RFStopFrequencyMHz)
            {
                rv = true;
            }

            return rv;
        }

        /// <summary>
        /// Centre RF Frequency in MHz
        /// </summary>
        public uint RFCentreFrequencyMHz
        {
            get;
            private set;
        }

        /// <summary>
        /// Start RF Frequency in MHz
        /// </summary>
        public uint RFStartFrequencyMHz
        {
            get;
            private set;
        }

        /// <summary>
        /// Stop RF Frequency in MHz
        /// </summary>
        public uint RFStopFrequencyMHz
        {
            get;
            private set;
        }

        /// <summary>
        /// Intermediate Frequency in MHz
        /// </summary>
        public uint IFFrequencyMHz
        {
            get;
            private set;
        }

        /// <summary>
        /// Local Oscillator 
        /// </summary>
        public LoOscillator LO
        {
            get;
            private set;
        }

        /// <summary>
        /// Lo Frequency
        /// </summary>
        public uint LOFrequencyMHz
        {
            get;
            private set;
        }

        /// <summary>
        /// Converter Transmit path options
        /// </summary>
        public ConnectionOption[] TxPathOptions
        {
            get;
            private set;
        }

        /// <summary>
        /// Converter Receive path options
        /// </summary>
        public ConnectionOption[] RxPathOptions
        {
            get;
            private set;
        }

        public override string ToString()
        {
            // The filter labels come from TxPathOptions only; RxPathOptions is not looked at here.
            return string.Format("Start: {6} MHz, Stop: {7} MHz, RF Centre: {0} MHz, IF: {1}, LO: {2} {3} MHz.  IF Filter: {4}, RF Filter: {5}",
                RFCentreFrequencyMHz,
                IFFrequencyMHz,
                LO,
                LOFrequencyMHz,
                Array.Exists(TxPathOptions, x => x == ConnectionOption.ConverterHighIFFilter) ? "High" : "Low",
                Array.Exists(TxPathOptions, x => x == ConnectionOption.ConverterHighRFFilter) ? "High" : "Low",
                this.RFStartFrequencyMHz,
                this.RFStopFrequencyMHz);
        }
    }
}
