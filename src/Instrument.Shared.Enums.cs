namespace Keysight.UXM.Platform.CIU
{
    public enum FileSystemLocation
    {
        /// <summary>
        /// Flash is on the unit and PC is under PCPath.
        /// </summary>
        Flash,
        PC
    }    

    /// <summary>
    /// SMA connector
    /// </summary>
    public enum Connector
    {        
        /// <summary>
        /// Explicit 0 so the default connector is the front IF input.
        /// </summary>
        Front_IFIn = 0,
        Front_DUTInOut,
        Front_IFOut,
        Rear_IFIn,
        Rear_IFOut
    }
    
    /// <summary>
    /// Amplifier activity on supported LO hardware
    /// </summary>
    public enum DistributionMode
    {        
        DistributeAuxInToAuxOutputs,
        DistributeLoIn2ToAuxOutputs,
    }

    public enum ChannelCardADC
    {
        /// <summary>
        /// ADC for the LO level detector circuit in mV.
        /// </summary>
        LO_DET_ADC = 0,
        /// <summary>
        /// 5.1 trigger bit for logic circuits
        /// </summary>
        ABUS_5_1V_TRIGGER,
        /// <summary>
        /// 3.3V IF Latching switch A
        /// </summary>
        ABUS_P5V0_SW_A,
        /// <summary>
        /// 3.3V IF Latching switch B
        /// </summary>
        ABUS_P5V0_SW_B,
        /// <summary>
        /// 5.0V LO Attenuator
        /// </summary>
        ABUS_P5V0_LO,
        /// <summary>
        /// 5.0V IF VATT1
        /// </summary>
        ABUS_P5V0_VATT1_VDD,
        /// <summary>
        /// 5.0V Digital
        /// </summary>
        ABUS_VCC_5V_DIG,
        ABUS_P9V0_A,
    }

    public enum ABUSMeasurements
    {
        /// <summary>
        /// Entries are in volts unless marked otherwise. LOOPBACK_DET reads 0 where the hardware
        /// lacks it.
        /// </summary>
        LO_DET_UC = 0,                        // Also known as DCIF_LO_DET_UC in the regression results. Output of the UpConverter LO detector in Volts. 
        LO_DET_DC,                            // Also known as DCIF_LO_DET_DC in the regression results. Output of the DownConverter LO detector in Volts. 
        UC_DET,                               // Also known as DCIF_UP_DET_UC This is the Upconverter output power detector in Volts. 
        DC_DET,                               // Also known as DCIF_DOWN_DET_DC This is the Downconverter post RF gain stage output power detector in Volts. 
        LOOPBACK_DET,                         // Also known as DCIF_LBK_LO_DET Voltage level from 0~3.3V as detected by the presence of LO signal. Not available on all instrument revisions. Log as 0 if not provided.
        TEMP_SENSE,                           // Also known as DCIF_TEMP_SENSE This is the temperature sensor reading. Should be used with calibration constants on the module. This is the plane of a ring near the DUT connectors. 
        ABUS_P3V3_UC_IF,                      // Also known as P3VO_UC_IF
        /// <summary>
        /// Reported without its negative sign.
        /// </summary>
        ABUS_P6V0_DC_IF,                      // Also known as P6VO_UC_IF. Logged as N6V0_DC_IF in ADC regression report, values omit the negative.
        ABUS_P6V0_UC_IF,                      // Also known as P6VO_DC_IF.  Logged as N6V0_UC_IF in ADC regression report, values omit the negative.
        ABUS_P3V3_DC_RF,                      // Also known as P3VO_DC_RF
        ABUS_P3V3_UC_RF,                      // Also known as P3VO_UC_RF
        ABUS_N2V5_DC_RF,                      // Also known as N2V5O_DC_RF
        ABUS_N2V5_UC_RF,                      // Also known as N2V5O_UC_RF 
        ABUS_P3V3_DC_IF,                      // Also known as P3VO_DC_IF 
        ABUS_P3V3_LOOPBACK,                   // Also known as P3VO_LOOPBACK
        ABUS_P5V0,                            // Also known as P5V0 This is the 5V power entering the module in Volts. 
        ABUS_P3V3_AMP1CLO,                    // Also known as P3VO_Amp1CLO
        ABUS_N4V0,                            // Also known as N4V0 This is the -4V power entering the module in Volts 
        ABUS_P3V3_LO,                         // Also known as P3VO_LO
        ABUS_P8V0,                            // Also known as P8V0 This is the 8V power entering the module in Volts 
        ABUS_N4V0_LO,                         // Also known as N4VO_LO
        ABUS_P3V3,                            // Also known as P3VO 
        ABUS_VD_AMP2CLO,                      // Also known as VD_Amp2CLO
        ABUS_VD_AMP1DC,                       // Also known as VD_Amp1DC
        ABUS_VG2_AMP2CLO,                     // Also known as VG2_Amp2CLO 
        ABUS_VD_AMP2DC,                       // Also known as VD_Amp2DC 
        ABUS_VD_AMP3CLO,                      // Also known as VD_Amp3CLO
        ABUS_VD_AMP4UC,                       // Also known as VD_Amp4UC 
        ABUS_VG2_AMP3CLO,                     // Also known as VG2_Amp3CLO
        ABUS_P7V1,                            // Also known as P7V1
        ABUS_VD_AMP3UC,                       // Also known as VD_Amp3UC
        ABUS_P5V6_LO,                         // Also known as P5V6_LO
    }

    /// <summary>
    /// Trigger line direction
    /// </summary>
    public enum TriggerDirection
    {
        Input,
        Output
    }

    public enum AttenuationQuantity
    {
        Volts,
        Decibels,
        Raw,
        /// <summary>
        /// Default defers to the implementation; the combined gain overload notes volts as its
        /// default.
        /// </summary>
        Default
    }
}
