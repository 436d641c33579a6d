using Keysight.InstrumentServices.Common.Domain;
using System;

namespace Keysight.UXM.Platform.CIU
{    
    /// <summary>
    /// Programmable gain control
    /// </summary>
    public enum UpDownPowerGainControl
    {
        /// <summary>
        /// Explicit 0 so the default control is VATT2UC.
        /// </summary>
        VATT2UC = 0,
        VATT3UC,
        VATT1DC,
        VATT2DC,
        VATT3DC,
        IFVATT4DC,
        IFVATT1UC
    }

    public interface ICIUDUTIFChannel : ICIUChannel, IDisposable
    {
        /// <summary>
        /// Frequency planning
        /// </summary>
        /// <param name="requiredRF">frequency to determine plan for</param>
        /// <param name="plan">frequency planning structure</param>
        void GetFrequencyPlanInformation(uint requiredRF, out IFrequencyPlan plan);
        /// <summary>
        /// IF daughter board fitted or legacy unit
        /// </summary>
        bool IFDaughterBoardFitted { get; }
        /// <summary>
        /// Determine all connections required to link specified input to output with the given options
        /// </summary>
        /// <param name="input">channel card input connector</param>
        /// <param name="output">channel card output connector</param>
        /// <param name="options">internal channel card connection options</param>
        void SetRFPath(Connector input, Connector output, params ConnectionOption[] options);
        /// <summary>
        /// Reconfigure tx or rx path options
        /// </summary>
        /// <param name="tx">Tx path if true Rx path if false</param>
        /// <param name="options"></param>
        void ChangeRFPathOptions(bool tx, params ConnectionOption[] options);
        /// <summary>
        /// Range of gain control
        /// </summary>
        double MinimumAD8400Resistance { get; }
        double MaximumAD8400Resistance { get; }
        /// <summary>
        /// Temperature compensation for Loopback detector.
        /// </summary>
        /// <param name="adj">In volts</param>
        void ApplyLoopbackDetectorTempCompensation(double adj);
        /// <summary>
        /// Query Loopback detector temperature compensation.
        /// </summary>
        /// <param name="adj">In volts</param>
        void QueryLoopbackDetectorTempCompensation(out double adj);
        /// <summary>
        /// Gain adjustment for up/downconverters
        /// </summary>
        /// <param name="conv">Attenuator controller</param>
        /// <param name="adj">Target attenuation</param>
        /// <param name="quantity">Units of measurement</param>
        void ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl conv, double adj, AttenuationQuantity quantity = AttenuationQuantity.Default);
        /// <summary>
        /// Query for gain adjustment for up/downconverters
        /// </summary>
        /// <param name="conv">Attenuator controller</param>
        /// <param name="adj">Attenuation</param>
        /// <param name="quantity">Units of measurement</param>
        void QueryUpDownConverterPowerGainAdjustment(UpDownPowerGainControl conv, out double adj, AttenuationQuantity quantity = AttenuationQuantity.Default);
        /// <summary>
        /// Reads the requested channel measurement.
        /// </summary>
        /// <param name="measurement">Requested ADC measurement.</param>
        /// <param name="adc">Value from 0 to 32767</param>
        void QueryABUSADC(ABUSMeasurements measurement, out short adc);
        /// <summary>
        /// Reads the requested channel measurement.
        /// </summary>
        /// <param name="measurement">Requested ADC measurement.</param>
        /// <param name="adc">Value in Volts or Amps depending on measurement.</param>
        void QueryABUSADC(ABUSMeasurements measurement, out double adc);
        /// <summary>
        /// IF In/Out operation is duplex, RF paths are on-on in both directions
        /// <para>This setting enables TDD control for this configuration instead of a by-pass</para>
        /// </summary>
        /// <param name="triggerLine">Which matrix switch trigger to use</param>
        void ConfigureIFInOutDuplexTrigger(ChannelCardTrigger triggerLine);
        /// <summary>
        /// Attenuator channel selection
        /// </summary>
        /// <param name="conv">Port</param>
        /// <param name="primary">Attenuation channel control switch</param>
        void SetVATTControllerAttenuationChannel(UpDownPowerGainControl conv, bool primary);
        /// <summary>
        /// Attenuator channel state query
        /// </summary>
        /// <param name="conv">Port</param>
        /// <param name="primary">true if primary attenuator channel selected; false if secondary attenuator channel selected.</param>
        void GetVATTControllerAttenuationChannel(UpDownPowerGainControl conv, out bool primary);
        /// <summary>
        /// Toggle attenuator controller channel selection
        /// </summary>
        /// <param name="channels"></param>
        void ToggleVATTControllerAttenuationChannel(params UpDownPowerGainControl[] channels);
        /// <summary>
        /// Gain adjustment (default is voltage)
        /// </summary>
        /// <param name="conv">Attenuator controller (up/down converter)</param>
        /// <param name="primaryAdjustment">New primary Attenuation in required units</param>
        /// <param name="primaryQuantity">Units of measurement Volts or Decibels or Raw</param>
        /// <param name="secondaryAdjustment">Secondary Attenuation adjustment value</param>
        /// <param name="secondaryQuantity">Secondary Attenuation adjustment quantity</param> 
        void ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl conv, double primaryAdjustment, AttenuationQuantity primaryQuantity, double secondaryAdjustment, AttenuationQuantity secondaryQuantity);
        /// <summary>
        /// Calibration file
        /// </summary>
        /// <param name="calibration">calibration file interface</param>
        void GetCalibrationData(out ICIUChannelCalibration calibration);
        /// <summary>
        /// Takes a unitless count of the sample count from the input ADC over a specified sample period.
        /// </summary>
        /// <param name="measurement">Requested ADC measurement.</param>
        /// <param name="duration">The length of the sample window.</param>
        /// <param name="period">The sampling resolution in time the unit should store the count in the adc parameter.</param>
        /// <param name="adc"></param>
        void SampleABUSADC(ABUSMeasurements measurement, TimeSpan duration, TimeSpan period, out short[] adc);
        /// <summary>
        /// Obtain state machine metrics for this device
        /// </summary>
        /// <param name="metrics"></param>
        void GetMetrics(out IDUTMetrics metrics);
        /// <summary>
        /// Abort device configuration when gain surges beyond power handling
        /// </summary>
        bool ActiveBiasUnderVoltException { set; get; }
    }
}
