using Keysight.InstrumentServices.Common.Domain;
using System;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Unknown means the state could not be read because of a communications failure.
    /// </summary>
    public enum DDSCalibrationStatus
    {
        Calibrated,     // cal applied
        NotCalibrated,  // not calibrated
        Unknown         // unknown state (comm failure)
    }

    public enum DDSFirmwareUpdate
    {
        Slug,        // uninterruptible fw component
        Carrier,      // dds carrier
        Unknown     // indeterminate invalid state
    }

    /// <summary>
    /// Reference frequency connector mode
    /// </summary>
    public enum DDSReferenceConnectorMode
    {
        /// <summary>
        /// Explicit 0 so the default mode is the 100 MHz reference.
        /// </summary>
        Reference100MHz = 0,
        Reference4800MHz,
        Reference19200MHz,
    }

    /// <summary>
    /// DDS LO source
    /// </summary>
    #region Interface
    public interface ICIUDDSLOSource : ICIULoCard, ICIULoCardEvents, IDisposable
    {
        /// <summary>
        /// PCB revision
        /// </summary>
        string BoardRevision { get; }
        /// <summary>
        /// Hardware revision 
        /// </summary>
        uint HWRevision { get; }
        /// <summary>
        /// FPGA version
        /// </summary>
        uint FPGARevision { get; }
        /// <summary>
        /// FPGA CMOS slug version
        /// </summary>
        uint SlugFPGAVersion { get; }
        /// <summary>
        /// FPGA CMOS slug hardware id
        /// </summary>
        uint SlugHardwareID { get; }
        /// <summary>
        /// Current calibration status
        /// </summary>
        DDSCalibrationStatus CalibrationStatus { get; }

        /// <summary>
        /// Configure DDS LO source
        /// </summary>
        /// <param name="oscillator"></param>
        /// <param name="loFrequency"></param>
        /// <param name="power"></param>
        /// <param name="attenuation1"></param>
        /// <param name="attenuation2"></param>
        void Configure(LoOscillator oscillator, ulong loFrequency = ulong.MaxValue, double power = double.NaN, double attenuation1 = double.NaN, double attenuation2 = double.NaN);
        
        /// <summary>
        /// LO power in the range of 6~11 dBm in 0.25 dBm steps.
        /// Query before configure to get default power.
        /// </summary>
        double Power { get; }
        /// <summary>
        /// LO programmable attenuators.
        /// Each step is 0.25dB apart.
        /// Zero based.
        /// Order is A1, A2
        /// </summary>
        double[] Attenuation { get; }

        /// <summary>
        /// Calibrate
        /// </summary>
        void Calibrate();

        /// <summary>
        /// Number of temperature sensors
        /// </summary>
        ushort NumTemperatureSensors { get; }
        /// <summary>
        /// Current temperature
        /// </summary>
        /// <param name="sensor">sensor index</param>
        double ReadTemperature(ushort sensor);
        /// <summary>
        /// Minimum PLDRO A1 power in dBm
        /// </summary>
        double GetLOMinimumPowerDb(LoOscillator oscillator);
        /// <summary>
        /// Maximum PLDRO A1 power in dBm
        /// </summary>
        double GetLOMaximumPowerDb(LoOscillator oscillator);
        /// <summary>
        /// Minimum attenuation in dB
        /// </summary>
        double GetLOMinimumAttenuationDb(LoOscillator oscillator);
        /// <summary>
        /// Maximum attenuation in dB
        /// </summary>
        double GetLOMaximumAttenuationDb(LoOscillator oscillator);

        /// <summary>
        /// External frequency reference detected
        /// </summary>
        bool FrequencyReferenceDetected { get; }
        /// <summary>
        /// The bool argument is the new lock state.
        /// </summary>
        event ReferenceFrequencyLockStateChange ReferenceLockStateChanged;

        /// <summary>
        /// Temperature alert
        /// </summary>
        event TemperatureAlert TemperatureOverLimit;
        double MaximumOperatingTemperature { get; }

        /// <summary>
        /// Configures the reference input connector to a specific mode of operation.
        /// </summary>
        /// <param name="mode">Reference mode.</param>
        void SetReferenceMode(DDSReferenceConnectorMode mode);

        /// <summary>
        /// Returns the current reference mode.
        /// </summary>
        DDSReferenceConnectorMode ReferenceConnectorMode { get; }

        void UpdatePhaseNoisePermuting(bool enable);
        bool QueryPhaseNoicePermutingStatus();

        void UpdateScaleRegister(uint scale);

        /// <summary>
        /// Update DDS firmware
        /// </summary>
        /// <param name="file"></param>
        /// <param name="board"></param>
        void UpdateFirmware(string file, DDSFirmwareUpdate board);
        /// <summary>
        /// Check if a firmware file is compatible with the unit without performing an update
        /// </summary>
        /// <param name="file"></param>
        /// <param name="board"></param>
        void ValidateFirmware(string file, DDSFirmwareUpdate board);

        /// <summary>
        /// Fornt panel frequency planning not-so-public tools
        /// </summary>
        /// <param name="file"></param>
        void UpdateCalibrationData(string file);
        void ValidateCalibrationData(string file);
    }
    #endregion
}
