using System;

namespace Keysight.UXM.Platform.CIU
{        
    #region Interface
    /// <summary>
    /// A channel card owns its channel interfaces and raises clock and LO signal events.
    /// </summary>
    public interface ICIUChannelCard : ICIUChannelCardEvents, IDisposable
    {
        /// <summary>
        /// Linked LO card
        /// </summary>
        ICIULoCard LOCard { get; }

        /// <summary>
        /// Configure LO source
        /// </summary>
        /// <param name="loSource">LO source</param>
        void SetLoOptions(ref ICIULoCard loSource);

        /// <summary>
        /// Configure BNC triggers
        /// </summary>
        /// <param name="enable"></param>
        /// <param name="enableTestMode"></param>
        void ConfigureBncTriggers(bool enable, bool enableTestMode = false);
        /// <summary>
        /// Configure BNC trigger line
        /// </summary>
        /// <param name="bncPort">front panel BNC port</param>
        /// <param name="ccTrigger">channel card trigger to map to front panel BNC port</param>
        /// <param name="invertTrigger">trigger should be inverted</param>
        void ConfigureBncTriggerMapping(BncTrigger bncPort, ChannelCardTrigger ccTrigger, bool invertTrigger = false);
        /// <summary>
        /// Test trigger at specified level
        /// </summary>
        /// <param name="ccTrigger"></param>
        /// <param name="state"></param>
        void TestTrigger(ChannelCardTrigger ccTrigger, bool state);
        /// <summary>
        /// Reads the requested ADC signal.
        /// </summary>
        /// <param name="channel">Requested ADC measurement.</param>
        /// <param name="adc">Value from 0 to 32767.</param>
        void QueryADC(ChannelCardADC channel, out short adc);
        /// <summary>
        /// Reads the requested ADC signal.
        /// </summary>
        /// <param name="channel">Requested ADC measurement.</param>
        /// <param name="adc">Value from 0 to 32767.</param>
        void QueryADC(ChannelCardADC channel, out double adc);
        /// <summary>
        /// Read the internal temperature of the instrument.
        /// </summary>
        /// <param name="temp">Temperature.</param>
        void QueryTemperature(out double temp);
        /// <summary>
        /// LO1 attenuator.
        /// Each step is 0.25 dB apart.
        /// Zero based.
        /// </summary>
        /// <param name="att1">LO attenuation setting range is from 0 to 127 dB</param>
        /// <param name="att2">LO attenuation setting range is from 0 to 127 dB</param>
        void ApplyLOAttenuation(double att1, double att2);
        /// <summary>
        /// LO1 attenuator.
        /// Each step is 0.25 dB apart. Zero based.
        /// </summary>
        /// <param name="att1">LO attenuation setting range is from 0 to 127 dB</param>
        /// <param name="att2">LO attenuation setting range is from 0 to 127 dB</param>
        void QueryLOAttenuation(out double att1, out double att2);

        /// <summary>
        /// Board identifier
        /// <remarks>Depending on channel card this may actually be a bit masked version of the ~serial number</remarks>
        /// </summary>
        uint BoardId { get; }
        /// <summary>
        /// Serial number
        /// </summary>
        string Serial { get; }
        /// <summary>
        /// Clock stable indicator
        /// </summary>
        bool ClockStatus { get; }
        /// <summary>
        /// Indicates if the channel card is operating on the fallback FPGA image (true) or normal operating FPGA image (false)
        /// </summary>
        bool RunningFPGAFallbackImage { get; }
        /// <summary>
        /// FPGA version
        /// </summary>
        short FpgaVersion { get; }
        /// <summary>
        /// Hardware version
        /// </summary>
        byte HwVersion { get; }
        /// <summary>
        /// Hardware revision
        /// </summary>
        byte HwRevision { get; }
        /// <summary>
        /// Firmware revision
        /// </summary>
        string FWRevision { get; }
        /// <summary>
        /// Channel interfaces
        /// </summary>
        ICIUChannel[] Channels { get; }

        /// <summary>
        /// Status LEDs (FAULT)
        /// </summary>
        /// <param name="leds">array of status LED indicator states</param>
        void QueryStatusLEDs(out bool[] leds);

        /// <summary>
        /// Status LEDs (FAULT)
        /// </summary>
        /// <param name="leds">array of status LED indicator states</param>
        void ApplyStatusLEDs(bool[] leds);

        /// <summary>
        /// Update FPGA image
        /// </summary>
        /// <param name="imageFile">FPGA image file</param>
        /// <param name="fieldImage">Image file is intended for field updates</param>
        void UpdateFPGA(string imageFile, bool fieldImage = true);
        /// <summary>
        /// Check FPGA image
        /// </summary>
        /// <param name="imageFile">FPGA image file</param>
        /// <param name="fieldImage">Image file is intended for field updates</param>
        void ValidateFPGAImage(string imageFile, bool fieldImage = true);
        /// <summary>
        /// Calibration storage
        /// </summary>
        /// <param name="calibration">calibration file system</param>
        void GetCalibrationStorage(out ICIUCalibrationStorageEx calibration);
        /// <summary>
        /// Configure LO signal monitoring parameters.
        /// </summary>
        /// <param name="minimumThreshold">Minimum expected power in dBm. double.NaN to disable.</param>
        /// <param name="maximumThreshold">Maximum expected power in dBm. double.NaN to disable.</param>
        /// <param name="manualReset">If the threshold alert should be automatically cleared once the power is back within the configured limits.</param>
        void ConfigureLOSignalMonitoring(double minimumThreshold = double.NaN, double maximumThreshold = double.NaN, bool manualReset = true);
        /// <summary>
        /// Reset alert condition.
        /// </summary>
        /// <param name="resetEvent">Specific alert to reset.</param>
        void ResetAlert(CIULOSignalEvent.EventType resetEvent);
        /// <summary>
        /// Expressed for potential network issues smoothing FW update capture.
        /// </summary>
        uint FirmwareCommunicationsRetries { get; }
    }
    #endregion

    #region Events
    /// <summary>
    /// ClockStatusChanged passes plain EventArgs, so handlers must read ClockStatus to get the new
    /// state.
    /// </summary>
    public delegate void CIUClockStatusEventHandler(object sender, EventArgs e);
    public delegate void CIULOSignalStatus(object sender, CIULOSignalEvent e);

    public interface ICIUChannelCardEvents
    {
        /// <summary>
        /// Fires on loss of clock signal..
        /// </summary>
        event CIUClockStatusEventHandler ClockStatusChanged;
        /// <summary>
        /// Fires on loss of LO signal.
        /// </summary>
        event CIULOSignalStatus LOSignalStatusAlert;
    }
    #endregion
}
