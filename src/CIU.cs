/*
 * Shared CIU enumerations for calibration state, the four channel card trigger lines, LO
 * oscillator kinds and the internal connection options. Explicit zero members let a
 * default-initialized value read as trigger A, NONE or BypassConverter.
 */
using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.UXM.Platform.CIU
{
    public enum CalibrationStatus
    {        
        Calibrated,
        GenericCalibration,
        Uncalibrated
    }

    /// <summary>
    /// Trigger line
    /// </summary>
    public enum ChannelCardTrigger
    {
        A = 0,
        B = 1,
        C = 2,
        D = 3
    }

    public enum LoOscillator
    {
        /// <summary>
        /// Zero, so an unset LoOscillator reads as NONE.
        /// </summary>
        NONE = 0,
        SYNTH,
        PLDRO,
        SYNTH_PLDRO_SUBSTITUTE,
        USERDEFINED,        
        DDS,
        DISTRIBUTION
    }

    /// <summary>
    /// Internal connections
    /// </summary>
    public enum ConnectionOption
    {
        BypassConverter = 0,
        Loopback,
        ConverterLowIFFilter,
        ConverterHighIFFilter,
        ConverterLowRFFilter,
        ConverterHighRFFilter,
        UpConverterRFGainAmplifier,
        UpConverterRFGainAttenuator,
        IFInOutTDD,
    }
}
