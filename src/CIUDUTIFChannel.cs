/*
 * Drives one DUT-IF channel of a channel card. It validates TX and RX connector routes and stores
 * them, then on enable sets power rails, RF switches, filter bits and gain bits through the parent
 * card's registers. It also tunes voltage-controlled attenuators, two IF step attenuators and a
 * loopback detector resistance over SPI. Every SPI transfer goes through WriteSpiData or
 * ReadSpiData, which pack direction, device index, slave index and 24 data bits into one word and
 * send it as a SCPI query through the VISA client. Power must be applied before paths or gains are
 * set, and each direction must be configured by SetRFPath before EnableRFPaths runs. A shared
 * static table converts between AD5734 volts and 14-bit codes, while the IF attenuator and AD8400
 * settings are cached in fields and returned from there by the query methods.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.InstrumentServices.Common.Domain;
using static Keysight.UXM.Platform.CIU.CIUChannelCard;

#endregion

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Represents a single DUT-IF channel.
    /// </summary>
    /// <seealso cref="Keysight.UXM.Platform.CIU.CIUChannel" />
    internal class CIUDUTIFChannel : CIUChannel, ICIUDUTIFChannel
    {
        #region RegisterMapStructs............................................
        #region DUT IF SPI A
        /// <summary>
        /// Register type for DUT SPI access: the address is ChannelCardOffset plus the given
        /// offset, with InOut access. Its static getters hold bit positions, not masks.
        /// WriteSpiData and ReadSpiData pass them to Helpers as start positions when packing the
        /// 32-bit SPI word: data at BitsDataB7B0 with width 24, slave index at BitsSlaveIdx and
        /// device index at BitsDevIdx with width 2 each, and the direction flag at BitDir.
        /// </summary>
        private class RegisterChannelCardDUTSPI : CIUVisaClient.Register
        {
            public RegisterChannelCardDUTSPI(uint baseAddr, uint offset, string name, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + offset, CIUVisaClient.RegisterAccessType.InOut, name, false, client) { }

            public static byte BitsDataB7B0 { get { return 0; } } // (0x000000ff)
            public static byte BitsDataB15B8 { get { return 8; } } // (0x0000ff00)
            public static byte BitsDataB23B16 { get { return 15; } } // (0x00ff8000)
            public static byte BitsSlaveIdx { get { return 27; } } // (0x18000000)
            public static byte BitsDevIdx { get { return 29; } } // (0x60000000)
            /// <summary>
            /// Position 31 is the top bit of the 32-bit SPI word; the helpers fill it from their
            /// read argument.
            /// </summary>
            public static byte BitDir { get { return 31; } } // (0x80000000)
        }

        /// <summary>
        /// Only fixes the DUT-A offset and display name; all behaviour comes from the base register
        /// type.
        /// </summary>
        private class RegisterChannelCardDUTSPIA : RegisterChannelCardDUTSPI
        {
            public RegisterChannelCardDUTSPIA(uint baseAddr, CIUVisaClient client) : base(baseAddr, 0x00020000, "SPI access to DUT-A SPI", client) { }
        }

        /// <summary>
        /// Same as the DUT-A variant with the DUT-B offset and name.
        /// </summary>
        private class RegisterChannelCardDUTSPIB : RegisterChannelCardDUTSPI
        {
            public RegisterChannelCardDUTSPIB(uint baseAddr, CIUVisaClient client) : base(baseAddr, 0x00030000, "SPI access to DUT-B SPI", client) { }
        }
        #endregion
        #endregion

        #region Constructors and Destructors..................................
        /// <summary>
        /// Initializes a new instance of the <see cref="CIUDUTIFChannel"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="ifModule">if set to <c>true</c> [rf module].</param>
        /// <param name="calStorage">The cal storage.</param>
        internal CIUDUTIFChannel(CIUChannelCard parent, Channel id, Logger logInstance, CIUVisaClient visa, bool ifModule, ref CIUCalibrationStorage calStorage)
            : base(parent, ChannelInterfaceType.DutIf, id, logInstance, visa)
        {
            // Stored first because power-up, path validation and most public adjustment methods
            // branch on it. Without a fitted board those adjustments throw
            // InvalidOperationException, and ValidateRFPath insists on the BypassConverter option.
            this.IFDaughterBoardFitted = ifModule;

            // Both paths start with configured and notUsed false and null options. SetRFPath fills
            // them in, and EnableRFPaths refuses to run until both report configured.
            this._txPath = new RFPath();
            this._rxPath = new RFPath();

            // Only the two IF step attenuators are cached here, because their query returns this
            // dictionary instead of reading the device. Both start at 31.75 dB, the same figure
            // ActuallyPowerUp restores.
            this._cachedAttenuatorValues = new Dictionary<UpDownPowerGainControl, double>();
            this._cachedAttenuatorValues[UpDownPowerGainControl.IFVATT1UC] = MaxPE437111Attenuation;
            this._cachedAttenuatorValues[UpDownPowerGainControl.IFVATT4DC] = MaxPE437111Attenuation;

            // The table is static, so it is built on the first construction only and later
            // channels reuse it. It has to exist before ActuallyPowerUp, because
            // ResetVATTToMaximumAttenuation looks up 0 V in it.
            GenerateAD5734Lookup();

            // One entry for each of the five voltage-controlled attenuators. Each entry holds its
            // primary and secondary AD5734 output, the DUT-IF control bit that selects between
            // them, and the SPI device and slave of its DAC. The two UC attenuators share slave 0
            // and split its outputs DAC0 to DAC3, VATT2DC and VATT3DC share slave 1 in the same
            // way, and VATT1DC uses DAC2 and DAC3 of slave 2. Lookups use Single, so each
            // converter must appear exactly once.
            this._listRFVATTControlInfo = new List<RFVATTControl>();
            this._listRFVATTControlInfo.Add(new RFVATTControl(UpDownPowerGainControl.VATT2UC, AD5734Channel.DAC2, AD5734Channel.DAC3, RegisterDUTIFControl.BitVATT3UCMode, SPIDevIndexRFATTs, SPISlaveIndexRFUpAtts));
            this._listRFVATTControlInfo.Add(new RFVATTControl(UpDownPowerGainControl.VATT3UC, AD5734Channel.DAC0, AD5734Channel.DAC1, RegisterDUTIFControl.BitVATT2UCMode, SPIDevIndexRFATTs, SPISlaveIndexRFUpAtts));
            this._listRFVATTControlInfo.Add(new RFVATTControl(UpDownPowerGainControl.VATT1DC, AD5734Channel.DAC2, AD5734Channel.DAC3, RegisterDUTIFControl.BitVATT1DCMode, SPIDevIndexRFATTs, SPISlaveIndexDownUpAttsVATT1));
            this._listRFVATTControlInfo.Add(new RFVATTControl(UpDownPowerGainControl.VATT2DC, AD5734Channel.DAC2, AD5734Channel.DAC3, RegisterDUTIFControl.BitVATT3DCMode, SPIDevIndexRFATTs, SPISlaveIndexDownUpAttsVATT2And3));
            this._listRFVATTControlInfo.Add(new RFVATTControl(UpDownPowerGainControl.VATT3DC, AD5734Channel.DAC0, AD5734Channel.DAC1, RegisterDUTIFControl.BitVATT2DCMode, SPIDevIndexRFATTs, SPISlaveIndexDownUpAttsVATT2And3));

            // Calibration is optional. With null storage the channel still works, but
            // GetCalibrationData later throws NotSupportedException. The storage reference is
            // passed on as received.
            if (calStorage != null)
            {
                this._calibrationInfo = new CIUChannelCalibration(this.Parent, ref calStorage, this.Id, logInstance);
            }
            else
            {
                Log(LogStatus.Error, "Flash data not available - no calibration can be used");
            }

            // The default is to raise CIUVoltageException and shut the RF supplies off when the
            // AMP3UC voltage never recovers during EnableRFPaths. Setting it false lets the enable
            // finish with only a logged error, which is then not counted as a successful enable.
            this.ActiveBiasUnderVoltException = true;
        }
        #endregion

        #region Private and Protected Attributes..............................

        /// <summary>
        /// Shared by all instances. Indexes 0 to 8191 hold codes 8191 down to 0 for 5 V down to 0
        /// V. Indexes 8192 to 16383 hold codes 16383 down to 8192 for about -0.0006 V down to -5 V.
        /// Each of the 16384 codes appears exactly once, which the reverse lookup depends on.
        /// </summary>
        private static AD5734Lookup[] _dacLookup;

        /// <summary>
        /// RFPath is a struct, so SetRFPath and EnableRFPaths change members in place on these
        /// fields. Copying one into a local and editing the copy would leave the stored path
        /// unchanged.
        /// </summary>
        private RFPath _txPath;
        private RFPath _rxPath;

        /// <summary>
        /// Holds per-channel selection state: each entry's UsingPrimary flag decides which AD5734
        /// output the single-value adjust and query methods address.
        /// </summary>
        private List<RFVATTControl> _listRFVATTControlInfo;
        private CIUChannelCalibration _calibrationInfo;

        /// <summary>
        /// Last dB values for IFVATT1UC and IFVATT4DC. Raw writes store the raw code divided by 4,
        /// so the cache stays in quarter-dB units either way.
        /// </summary>
        private Dictionary<UpDownPowerGainControl, double> _cachedAttenuatorValues;
        /// <summary>
        /// Last resistance accepted by ApplyLoopbackDetectorTempCompensation, reset to 0 on
        /// power-up. QueryLoopbackDetectorTempCompensation returns it without any hardware access.
        /// </summary>
        private double _ad8400Value;
        /// <summary>
        /// Counters exposed through GetMetrics. The same instance lives as long as the channel, so
        /// counts add up across power cycles.
        /// </summary>
        private DUTMetrics _metrics = new DUTMetrics();
        /// <summary>
        /// Length of one AMP3UC polling attempt. With NumberOfAMP3UCRetries attempts, EnableRFPaths
        /// can wait about three seconds, plus the 10 ms supply pulses, before giving up.
        /// </summary>
        private readonly TimeSpan AMP3StabilisationPeriod = new TimeSpan(0, 0, 0, 0, 1000);

        /// <summary>
        /// In volts, compared with the converted ABUS_VD_AMP3UC reading. Any reading at or above it
        /// ends the polling loop as stable.
        /// </summary>
        private const double MinimumAMP3UCReadingWhenPowered = 3.26;
        /// <summary>
        /// Total number of polling attempts, not extra ones after a first try: the loop runs
        /// attempts 0, 1 and 2.
        /// </summary>
        private const int NumberOfAMP3UCRetries = 3;
        #endregion

        #region Private and Protected Properties..............................
        /// <summary>
        /// Gets a value indicating whether this instance is if module fitted.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is if module fitted; otherwise, <c>false</c>.
        /// </value>
        public bool IFDaughterBoardFitted { get; private set; }
        #endregion

        #region Protected Methods.............................................
        /// <summary>
        /// Actuals the power down.
        /// </summary>
        protected override void ActuallyPowerDown()
        {
            // With no daughter board nothing is switched off, which mirrors ActuallyPowerUp doing
            // nothing in that case. Otherwise only the customer IF power enable bit is cleared, in
            // the control register that belongs to this channel id.
            if (this.IFDaughterBoardFitted)
            {
                if (this.Id == Channel.A)
                {
                    Parent.DUTIFControlMostlyChannelARegister.ClearBit(RegisterDUTIFControl.BitCustomerIFPowerEnable); // SW0Ctrl
                }
                else
                {
                    Parent.DUTIFControlMostlyChannelBRegister.ClearBit(RegisterDUTIFControl.BitCustomerIFPowerEnable); // SW0Ctrl
                }
            }
        }

        /// <summary>
        /// Prepares one AD5734 device at the given SPI device and slave with two configuration
        /// writes and then a read. The read is sent the last control word and its answer is
        /// discarded. ActuallyPowerUp runs this for all three slaves before it writes any DAC code
        /// to them.
        /// </summary>
        private void ConfigureAD5734s(byte dev, byte slave)
        {
            //below is a 'special' register write - can't find documentation - this puts everything into DAC mode which allows the DAC to work
            uint controlData = this.BuildAD5734ControlData(false, AD5734Register.OutputRange, AD5734Channel.All, 0x03);
            // Targets AD5734Channel.All, so one write reaches the output-range setting of the
            // whole device rather than a single output.
            WriteSpiData(this.Id, false, dev, slave, controlData);

            //additional control setup 'DAC powered'
            controlData = this.BuildAD5734ControlData(false, AD5734Register.PowerControl, AD5734Channel.DAC0, 0x0f);
            WriteSpiData(this.Id, false, dev, slave, controlData);

            uint answer;
            // The SPI word carries the read direction, but the control word inside it still has
            // its own read bit clear; answer is not examined afterwards.
            ReadSpiData(this.Id, true, dev, slave, controlData, out answer);
        }

        /// <summary>
        /// Actuals the power up.
        /// </summary>
        protected override void ActuallyPowerUp()
        {
            // All power-up work depends on the daughter board. Without it the override returns
            // without touching hardware or the metrics.
            if (this.IFDaughterBoardFitted)
            {
                // PowerUps is counted before any hardware access and SuccessfulPowerUps only at
                // the end. An exception from any register write or SPI transfer in between leaves
                // the two counts one apart.
                this._metrics.PowerUps++;
                // SW0Ctrl
                if (this.Id == Channel.A)
                {
                    Parent.DUTIFControlMostlyChannelARegister.SetBit(RegisterDUTIFControl.BitCustomerIFPowerEnable);
                }
                else
                {
                    Parent.DUTIFControlMostlyChannelBRegister.SetBit(RegisterDUTIFControl.BitCustomerIFPowerEnable);
                }

                // The parent's shared power-up step for this interface type runs after this
                // channel's IF power enable bit is set, and before any SPI traffic to the DACs.
                Parent.CommonChannelChannelsPowerUp(this.Type);

                // The three DAC devices are configured first; the resets below write codes to
                // these same devices.
                ConfigureAD5734s(SPIDevIndexRFATTs, SPISlaveIndexRFUpAtts);
                ConfigureAD5734s(SPIDevIndexRFATTs, SPISlaveIndexDownUpAttsVATT2And3);
                ConfigureAD5734s(SPIDevIndexRFATTs, SPISlaveIndexDownUpAttsVATT1);

                // Every attenuator returns to its primary output. Both of its outputs are driven
                // to the 0 V code, which is DAC code 0 (see ResetVATTToMaximumAttenuation).
                this._listRFVATTControlInfo.ForEach(x => x.UsingPrimary = true);
                foreach (var item in this._listRFVATTControlInfo)
                {
                    ResetVATTToMaximumAttenuation(item.DeviceSPIAddress, item.SlaveSPIAddress, item.Primary);
                    ResetVATTToMaximumAttenuation(item.DeviceSPIAddress, item.SlaveSPIAddress, item.Secondary);

                    // The control bit is written as the inverse of UsingPrimary, so false here
                    // selects the primary output. SetVATTControllerAttenuationChannel and the
                    // toggle method keep the same encoding.
                    DUTIFControlRegister.UpdateBit(item.ControlLine, item.UsingPrimary == false);
                }

                // The cached IF attenuator values return to 31.75 dB. This method itself sends
                // nothing to those two attenuators, and their query simply returns this figure
                // until the next adjustment.
                this._cachedAttenuatorValues[UpDownPowerGainControl.IFVATT1UC] = MaxPE437111Attenuation;
                this._cachedAttenuatorValues[UpDownPowerGainControl.IFVATT4DC] = MaxPE437111Attenuation;

                // Clears the stored loopback compensation to 0 and writes wiper code 0 to the
                // AD8400 at SPI device 1, slave 0.
                this._ad8400Value = 0;
                WriteSpiData(this.Id, false, SPIDeviceIndexAD8400, SPISlaveIndexAD8400, 0);

                this._metrics.SuccessfulPowerUps++;
            }
        }

        /// <summary>
        /// Checks one requested route and its options and classifies it, throwing on the first
        /// violation after logging it. It changes no fields. tx comes out true only for routes
        /// starting at Front_IFIn. singlePath true tells SetRFPath to mark the other direction as
        /// configured but unused, so no second call is needed.
        /// </summary>
        private void ValidateRFPath(Connector input, Connector output, out bool tx, out bool singlePath, params ConnectionOption[] options)
        {
            singlePath = false;
            // Accepted routes are Front_IFIn to Rear_IFOut or Front_DUTInOut (TX), Front_IFIn to
            // Front_IFOut only with Loopback (TX, single path), Front_DUTInOut to Front_IFOut
            // (RX), and Rear_IFIn to Front_DUTInOut or Front_IFOut (RX). Front_IFOut and
            // Rear_IFOut are refused as inputs. Unknown connector values raise
            // InvalidOperationException instead of ArgumentException.
            switch (input)
            {
                case Connector.Front_IFIn:
                    switch (output)
                    {
                        // TX paths
                        case Connector.Rear_IFOut:
                            tx = true;
                            // mandatory - this path requires up-converter to cross RF paths
                            break;
                        // Front_DUTInOut as a TX output is accepted only without BypassConverter.
                        case Connector.Front_DUTInOut:
                            if (options.Contains(ConnectionOption.BypassConverter) == false)
                            {
                                tx = true;
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Connector.Front_DUTInOut cannot be used with bypass option");
                                throw new ArgumentException("Connector.Front_DUTInOut cannot be used with bypass option");
                            }
                            break;
                        case Connector.Front_IFOut:
                            // singlePath is set here and set again by the Loopback case in the
                            // option loop. A loopback route is the only TX route that needs no RX
                            // path.
                            if (options.Contains(ConnectionOption.Loopback) == true)
                            {
                                tx = true;
                                singlePath = true;
                                // mandatory - this path requires up-converter to cross RF paths
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Connector.Front_IFOut cannot be connected to Front_IFIn unless loopback option selected");
                                throw new ArgumentException("Connector.Front_IFOut cannot be connected to Front_IFIn unless loopback option selected");
                            }
                            break;
                        // Invalid configuration
                        case Connector.Rear_IFIn:
                            Log(LogStatus.Exception, "Connector.Rear_IFIn can only be used as an output connection");
                            throw new ArgumentException("Connector.Rear_IFIn can only be used as an output connection");
                        case Connector.Front_IFIn:
                            Log(LogStatus.Exception, "Connector.Front_IFIn cannot be looped back to itself");
                            throw new ArgumentException("Connector.Front_IFIn cannot be looped back to itself");
                        default:
                            Log(LogStatus.Exception, "Unknown RF input option!");
                            throw new InvalidOperationException("Unknown RF input option!");
                    }
                    break;
                case Connector.Front_DUTInOut:
                    switch (output)
                    {
                        // RX paths
                        case Connector.Front_IFOut:
                            tx = false;

                            // With IFInOutTDD the RX route is one half of a pair, and the option
                            // check below requires a TX route ending at Front_DUTInOut, so
                            // SetRFPath must also be called for TX. Without the option, this RX
                            // route covers both directions by itself.
                            if (options.Contains(ConnectionOption.IFInOutTDD) == false)
                            {
                                singlePath = true;
                            }
                            break;
                        // Invalid configuration
                        case Connector.Front_DUTInOut:
                            Log(LogStatus.Exception, "Connector.Front_DUTInOut cannot be looped back to itself");
                            throw new ArgumentException("Connector.Front_DUTInOut cannot be looped back to itself");
                        case Connector.Front_IFIn:
                        case Connector.Rear_IFIn:
                        case Connector.Rear_IFOut:
                            Log(LogStatus.Exception, "Connector.Front_DUTInOut cannot be connected to any other port other than Front_IFOut");
                            throw new ArgumentException("Connector.Front_DUTInOut cannot be connected to any other port other than Front_IFOut");
                        default:
                            Log(LogStatus.Exception, "Unknown RF input option!");
                            throw new InvalidOperationException("Unknown RF input option!");
                    }
                    break;
                case Connector.Rear_IFIn:
                    switch (output)
                    {
                        // TX paths
                        case Connector.Front_DUTInOut:
                        case Connector.Front_IFOut:
                            // Both Rear_IFIn routes are classed as RX and are never single path,
                            // so a TX path must also be set before the paths can be enabled.
                            tx = false;
                            // mandatory - this path requires down-converter to cross RF paths
                            break;
                        // Invalid configuration
                        case Connector.Rear_IFOut:
                            Log(LogStatus.Exception, "Connector.Rear_IFIn can only be used as an output connection");
                            throw new ArgumentException("Connector.Rear_IFIn can only be used as an output connection");
                        case Connector.Rear_IFIn:
                            Log(LogStatus.Exception, "Connector.Rear_IFIn cannot be looped back");
                            throw new ArgumentException("Connector.Rear_IFIn cannot be looped back");
                        case Connector.Front_IFIn:
                            Log(LogStatus.Exception, "Connector.Front_IFIn cannot be looped back to itself");
                            throw new ArgumentException("Connector.Front_IFIn cannot be looped back to itself");
                        default:
                            Log(LogStatus.Exception, "Unknown RF input option!");
                            throw new InvalidOperationException("Unknown RF input option!");
                    }
                    break;
                case Connector.Front_IFOut:
                    Log(LogStatus.Exception, "Connector.Front_IFOut can only be used as an output connection");
                    throw new ArgumentException("Connector.Front_IFOut can only be used as an output connection");
                case Connector.Rear_IFOut:
                    Log(LogStatus.Exception, "Connector.Rear_IFOut can only be used as an output connection");
                    throw new ArgumentException("Connector.Rear_IFOut can only be used as an output connection");
                default:
                    Log(LogStatus.Exception, "Unknown RF input option!");
                    throw new InvalidOperationException("Unknown RF input option!");
            }
            // The option loop runs after the route is classified, because the IFInOutTDD case
            // needs tx and the Loopback case needs both connectors.
            if (options != null)
            {
                foreach (ConnectionOption item in options)
                {
                    switch (item)
                    {
                        // Loopback needs the board and exactly the Front_IFIn to Front_IFOut
                        // route. Together with the route switch above, that route is valid only
                        // with this option, and this option is valid only on that route.
                        case ConnectionOption.Loopback:
                            if (this.IFDaughterBoardFitted == false)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when there is no IF module", item);
                                throw new ArgumentException(string.Format("{0} option not valid when there is no IF module", item));
                            }

                            if (Connector.Front_IFIn == input && Connector.Front_IFOut == output)
                            {
                                singlePath = true;
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Loopback can only be used from FrontIF In to FrontIF out");
                                throw new ArgumentException("Loopback can only be used from FrontIF In to FrontIF out");
                            }
                            break;
                        // BypassConverter refuses Loopback and every filter and gain option.
                        // IFInOutTDD is not in the list, so with a fitted board it can be combined
                        // with bypass.
                        case ConnectionOption.BypassConverter:
                            if (options.Contains(ConnectionOption.Loopback) == true
                                || options.Contains(ConnectionOption.ConverterHighIFFilter) == true
                                || options.Contains(ConnectionOption.ConverterLowIFFilter) == true
                                || options.Contains(ConnectionOption.ConverterHighRFFilter) == true
                                || options.Contains(ConnectionOption.ConverterLowRFFilter) == true
                                || options.Contains(ConnectionOption.UpConverterRFGainAmplifier) == true
                                || options.Contains(ConnectionOption.UpConverterRFGainAttenuator) == true)
                            {
                                Log(LogStatus.Exception, "{0} option not valid with UC/DC options as these cannot be applied", item);
                                throw new ArgumentException(string.Format("{0} option not valid with UC/DC options as these cannot be applied", item));
                            }
                            break;
                        // Each filter and gain option needs the board and rejects its opposite.
                        // Both members of a pair run this check, so a conflicting pair is reported
                        // on whichever appears first in the array.
                        case ConnectionOption.ConverterLowIFFilter:
                            if (this.IFDaughterBoardFitted == false)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when there is no IF module", item);
                                throw new ArgumentException(string.Format("{0} option not valid when there is no IF module", item));
                            }

                            if (options.Contains(ConnectionOption.ConverterHighIFFilter))
                            {
                                Log(LogStatus.Exception, "{0} option is not valid it is mutually exclusive with another option", item);
                                throw new ArgumentException(string.Format("{0} option is not valid it is mutually exclusive with another option", item));
                            }
                            break;
                        case ConnectionOption.ConverterHighIFFilter:
                            if (this.IFDaughterBoardFitted == false)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when there is no IF module", item);
                                throw new ArgumentException(string.Format("{0} option not valid when there is no IF module", item));
                            }

                            if (options.Contains(ConnectionOption.ConverterLowIFFilter))
                            {
                                Log(LogStatus.Exception, "{0} option is not valid it is mutually exclusive with another option", item);
                                throw new ArgumentException(string.Format("{0} option is not valid it is mutually exclusive with another option", item));
                            }
                            break;
                        case ConnectionOption.ConverterLowRFFilter:
                            if (this.IFDaughterBoardFitted == false)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when there is no IF module", item);
                                throw new ArgumentException(string.Format("{0} option not valid when there is no IF module", item));
                            }

                            if (options.Contains(ConnectionOption.ConverterHighRFFilter))
                            {
                                Log(LogStatus.Exception, "{0} option is not valid it is mutually exclusive with another option", item);
                                throw new ArgumentException(string.Format("{0} option is not valid it is mutually exclusive with another option", item));
                            }
                            break;
                        case ConnectionOption.ConverterHighRFFilter:
                            if (this.IFDaughterBoardFitted == false)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when there is no IF module", item);
                                throw new ArgumentException(string.Format("{0} option not valid when there is no IF module", item));
                            }

                            if (options.Contains(ConnectionOption.ConverterLowRFFilter))
                            {
                                Log(LogStatus.Exception, "{0} option is not valid it is mutually exclusive with another option", item);
                                throw new ArgumentException(string.Format("{0} option is not valid it is mutually exclusive with another option", item));
                            }
                            break;
                        case ConnectionOption.UpConverterRFGainAmplifier:
                            if (this.IFDaughterBoardFitted == false)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when there is no IF module", item);
                                throw new ArgumentException(string.Format("{0} option not valid when there is no IF module", item));
                            }

                            if (options.Contains(ConnectionOption.UpConverterRFGainAttenuator))
                            {
                                Log(LogStatus.Exception, "{0} option is not valid it is mutually exclusive with another option", item);
                                throw new ArgumentException(string.Format("{0} option is not valid it is mutually exclusive with another option", item));
                            }
                            break;
                        case ConnectionOption.UpConverterRFGainAttenuator:
                            if (this.IFDaughterBoardFitted == false)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when there is no IF module", item);
                                throw new ArgumentException(string.Format("{0} option not valid when there is no IF module", item));
                            }

                            if (options.Contains(ConnectionOption.UpConverterRFGainAmplifier))
                            {
                                Log(LogStatus.Exception, "{0} option is not valid it is mutually exclusive with another option", item);
                                throw new ArgumentException(string.Format("{0} option is not valid it is mutually exclusive with another option", item));
                            }
                            break;
                        // IFInOutTDD needs Front_DUTInOut on the DUT side of the route: as the
                        // output for TX and as the input for RX. For example, Front_IFIn to
                        // Rear_IFOut with IFInOutTDD fails the first of the two tests.
                        case ConnectionOption.IFInOutTDD:
                            if (this.IFDaughterBoardFitted == false)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when there is no IF module", item);
                                throw new ArgumentException(string.Format("{0} option not valid when there is no IF module", item));
                            }

                            if (tx && Connector.Front_DUTInOut != output)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when IFInOut not used as output!", item);
                                throw new ArgumentException(string.Format("{0} option not valid when IFInOut not used as output!", item));
                            }

                            if (tx == false && Connector.Front_DUTInOut != input)
                            {
                                Log(LogStatus.Exception, "{0} option not valid when IFInOut not used as input!", item);
                                throw new ArgumentException(string.Format("{0} option not valid when IFInOut not used as input!", item));
                            }
                            break;
                        // Any option not listed raises InvalidOperationException rather than
                        // ArgumentException, like unknown connectors above.
                        default:
                            Log(LogStatus.Exception, "Unknown RF input option!");
                            throw new InvalidOperationException("Unknown RF input option!");
                    }
                }

                // Runs after the loop, so with no board even an empty options array fails here.
                // For example, Front_IFIn to Rear_IFOut with no options and no board throws at
                // this point.
                if (IFDaughterBoardFitted == false && options.Contains(ConnectionOption.BypassConverter) == false)
                {
                    Log(LogStatus.Exception, "Bypass converter option is mandatory when there is no DUT-IF module");
                    throw new ArgumentException("Bypass converter option is mandatory when there is no DUT-IF module");
                }
            }
        }

        /// <summary>
        /// Sets the radio frequency (RF) path that is to be used by the channel in both directions - on this channel and the
        /// diplex paired channel if appropriate.
        /// </summary>
        /// <param name="input">The input connection to open in the RF path.</param>
        /// <param name="output">The output connection to open in the RF path.</param>
        /// <param name="options">The options that control how the path is configured (may be empty or null for no options).</param>
        /// <exception cref="ArgumentException"> Thrown if the <paramref name="input" /> and <paramref name="output" />
        /// connections do not construct a valid path or the <paramref name="options" /> are not compatible.</exception>
        public void SetRFPath(Connector input, Connector output, params ConnectionOption[] options)
        {
            options = options ?? new ConnectionOption[0];   // null: no options
            if (options.Length > 0)
            {
                Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.SetRFPath({0}, {1}, {2})", input, output, string.Join(",", options));
            }
            else
            {
                Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.SetRFPath({0}, {1})", input, output);
            }
            // Checks run in this order: power applied, paths not yet enabled, then route validity.
            // A path can be replaced only while paths are disabled, and that refusal is an
            // InvalidProgramException.
            if (this.PowerApplied == true)
            {
                if (this.RFPathsEnabled == false)
                {
                    bool tx;
                    bool singlePath;
                    // Validation throws before any field is touched, so a rejected request leaves
                    // both stored paths as they were.
                    ValidateRFPath(input, output, out tx, out singlePath, options);

                    // A duplex setup needs one call per direction, for example
                    // SetRFPath(Front_IFIn, Rear_IFOut) and then SetRFPath(Rear_IFIn,
                    // Front_IFOut). The first call only marks the other direction as used and
                    // leaves its configured flag as it was, so EnableRFPaths throws until the
                    // second call.
                    if (tx == true)
                    {
                        this._txPath.configured = true;
                        this._txPath.notUsed = false;
                        this._txPath.input = input;
                        this._txPath.output = output;
                        this._txPath.options = options;

                        // A single-path TX route (loopback) marks RX as configured but unused, so
                        // enabling needs no second call. The RX connectors and options keep
                        // whatever they held before.
                        if (singlePath)
                        {
                            this._rxPath.configured = true;
                            this._rxPath.notUsed = true;
                        }
                        else
                        {
                            this._rxPath.notUsed = false;
                        }
                    }
                    else
                    {
                        this._rxPath.configured = true;
                        this._rxPath.notUsed = false;
                        this._rxPath.input = input;
                        this._rxPath.output = output;
                        this._rxPath.options = options;

                        // A single-path RX route marks TX as configured but unused and gives it an
                        // empty option array. EnableRFPaths and DisableRFPaths call Contains on
                        // _txPath.options, in EnableRFPaths even when TX is unused.
                        if (singlePath)
                        {
                            this._txPath.configured = true;
                            this._txPath.notUsed = true;
                            this._txPath.options = new ConnectionOption[0];
                        }
                        else
                        {
                            this._txPath.notUsed = false;
                        }
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Can't configure new paths when paths already enabled!");
                    throw new InvalidProgramException("Can't configure new paths when paths already enabled!");
                }
            }
            else
            {
                Log(LogStatus.Exception, "Power must be applied prior to setting paths");
                throw new InvalidOperationException("Power must be applied prior to setting paths");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.SetRFPath()");
        }

        /// <summary>
        /// Gets the minimum ad8400 resistance.
        /// </summary>
        /// <value>
        /// The minimum attenuation.
        /// </value>
        private double ActualMinAD8400Resistance
        {
            get
            {
                // 200 is the offset of the resistance range: the minimum is 200 and the maximum is
                // 10000 + 200 = 10200. ApplyLoopbackDetectorTempCompensation subtracts it before
                // scaling to a wiper code.
                return 200;
            }
        }

        /// <summary>
        /// Gets the minimum ad8400 resistance.
        /// </summary>
        /// <value>
        /// The minimum attenuation.
        /// </value>
        public double MinimumAD8400Resistance
        {
            // The public range is built from the same private offset, so changing that one value
            // moves both limits and the wiper scaling together.
            get
            {
                return 0 + ActualMinAD8400Resistance;
            }
        }

        /// <summary>
        /// Gets the maximum ad8400 resistance.
        /// </summary>
        /// <value>
        /// The maximum attenuation.
        /// </value>
        public double MaximumAD8400Resistance
        {
            get
            {
                return 10000 + ActualMinAD8400Resistance;
            }
        }

        /// <summary>
        /// Uses the same per-channel polarity as EnableLoopbackMode_WORKAROUND: channel A returns
        /// the bit as read and channel B its inverse. After EnableLoopbackMode_WORKAROUND(true),
        /// both channels report true.
        /// </summary>
        private bool QueryChannelLoopbackState_WORKAROUND()
        {
            // Loopback is set to "1" to indicate that RF is not looped back and "0" otherwise
            if (this.Id == Channel.A)
            {
                return DUTIFControlRegister.QueryBit(RegisterDUTIFControl.BitLoopbackControl_INCONSISTENT);
            }
            return !DUTIFControlRegister.QueryBit(RegisterDUTIFControl.BitLoopbackControl_INCONSISTENT);
        }

        /// <summary>
        /// Writes enable for channel A and its inverse for every other channel. EnableRFPaths calls
        /// it with true for loopback and with false for bypass; DisableRFPaths calls it with false.
        /// </summary>
        private void EnableLoopbackMode_WORKAROUND(bool enable)
        {
            if (this.Id == Channel.A)
            {
                DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitLoopbackControl_INCONSISTENT, enable);
            }
            else
            {
                DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitLoopbackControl_INCONSISTENT, !enable);
            }
        }

        /// <summary>
        /// lowPass true sets the bit on channel A and clears it on channel B. EnableRFPaths and
        /// ChangeRFPathOptions pass true unless ConverterHighIFFilter was chosen.
        /// </summary>
        private void EnableDCIFFilter_WORKAROUND(bool lowPass)
        {
            if (this.Id == Channel.A)
            {
                DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitDownConverterIFFilterSelect_INCONSISTENT, lowPass ? true : false);
            }
            else
            {
                DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitDownConverterIFFilterSelect_INCONSISTENT, lowPass ? false : true);
            }
        }

        /// <summary>
        /// Sets the AD8400 resistance for the loopback detector. Checks run in order: power, board,
        /// range 200 to 10200 inclusive, paths enabled, loopback active. Each failure logs and
        /// throws before anything is stored or sent.
        /// </summary>
        public void ApplyLoopbackDetectorTempCompensation(double adj)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.ApplyLoopbackDetectorTempCompensation({0})", adj);
            if (this.PowerApplied == true)
            {
                if (this.IFDaughterBoardFitted)
                {
                    if (MinimumAD8400Resistance <= adj && adj <= MaximumAD8400Resistance)
                    {
                        if (this.RFPathsEnabled == true)
                        {
                            if (QueryChannelLoopbackState_WORKAROUND() == true)
                            {
                                // The value is stored before the code is computed and written, so
                                // if the SPI write throws, the query still reports the new value.
                                this._ad8400Value = adj;

                                uint wiperCode;
                                // The maximum maps straight to 255, because the formula alone
                                // would give 256 there. Otherwise the code is (adj - 200) / 10000
                                // * 256, truncated. For example 5200 gives 128, 200 gives 0 and
                                // 10199 gives 255, so every accepted input lands in 0 to 255.
                                if (MaximumAD8400Resistance == adj)
                                {
                                    wiperCode = 255;
                                }
                                else
                                {
                                    wiperCode = (uint)((adj - ActualMinAD8400Resistance) / (MaximumAD8400Resistance - ActualMinAD8400Resistance) * 256);
                                }

                                if (wiperCode >= 0 && wiperCode <= 255)
                                {
                                    // Goes to SPI device 1, slave 0, the same AD8400 address that
                                    // ActuallyPowerUp zeroes.
                                    WriteSpiData(this.Id, false, SPIDeviceIndexAD8400, SPISlaveIndexAD8400, wiperCode);
                                }
                                else
                                {
                                    Log(LogStatus.Exception, "Calculation of resistance has gone wrong - should be in range 0-255!");
                                    throw new InvalidProgramException("Calculation of resistance has gone wrong - should be in range 0-255!");
                                }
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Operation not supported when loopback mode not used");
                                throw new InvalidOperationException("Operation not supported when loopback mode not used");
                            }
                        }
                        else
                        {
                            Log(LogStatus.Exception, "RF paths need to be enabled prior to setting");
                            throw new InvalidOperationException("RF paths need to be enabled prior to setting");
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Adjustment value is out of range");
                        throw new ArgumentOutOfRangeException("adj", "Adjustment value is out of range");
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Operation not supported when DUT IF daughter board not fitted.");
                    throw new InvalidOperationException("Operation not supported when DUT IF daughter board not fitted.");
                }
            }
            else
            {
                Log(LogStatus.Exception, "Power must be applied prior to setting loopback detector temperature compensation");
                throw new InvalidOperationException("Power must be applied prior to setting loopback detector temperature compensation");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.ApplyLoopbackDetectorTempCompensation()");
        }

        /// <summary>
        /// Queries the loopback detector temperature compensation setting.
        /// </summary>
        /// <param name="adj">The loopback detector temperature compensation adjustment.</param>
        public void QueryLoopbackDetectorTempCompensation(out double adj)
        {
            // Returns only the cached value. The checks run board first, then power, then paths
            // enabled, which is a different order from the apply method. With no board and no
            // power, the board message is the one raised.
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.QueryLoopbackDetectorTempCompensation()");

            if (this.IFDaughterBoardFitted)
            {
                if (this.PowerApplied == true)
                {
                    if (this.RFPathsEnabled == true)
                    {
                        adj = this._ad8400Value;
                    }
                    else
                    {
                        Log(LogStatus.Exception, "RF paths need to be enabled prior to query");
                        throw new InvalidOperationException("RF paths need to be enabled prior to query");
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Power must be applied prior to querying loopback detector temperature compensation");
                    throw new InvalidOperationException("Power must be applied prior to querying loopback detector temperature compensation");
                }
            }
            else
            {
                Log(LogStatus.Exception, "Operation not supported when DUT IF daughter board not fitted.");
                throw new InvalidOperationException("Operation not supported when DUT IF daughter board not fitted.");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.QueryLoopbackDetectorTempCompensation() : {0}", adj);
        }

        /// <summary>
        /// PE437111 step attenuator range in dB. Values are accepted in 0.25 dB steps, so 31.75 dB
        /// is 127 steps, sent as adj * 4.
        /// </summary>
        private double MinPE437111Attenuation { get { return 0.0; } }
        private double MaxPE437111Attenuation { get { return 31.75; } }

        // this must be negative as Pin = -Pout needs to be achieved for the inverse system of UC filters and amplifiers
        private static double AD5734Min { get { return -5.0; } }
        /// <summary>
        /// Together with AD5734Min, this is the outer volt range checked in UpdateAD5734 and forced
        /// onto the first and last table rows.
        /// </summary>
        private static double AD5734Max { get { return 5.0; } }

        /// <summary>
        /// The largest voltage UpdateAD5734 accepts in volt units, and the level
        /// ResetVATTToMaximumAttenuation writes. Its table lookup gives DAC code 0.
        /// </summary>
        private static double VATTAD5734MaximumSafeValue { get { return 0.0; } }
        private ushort AD5734Gain { get { return 2; } }
        // Lookup for faster conversion as scaling issues are linear

        private static ushort AD5734Range { get { return 1 << 14; } }
        /// <summary>
        /// 2 * VREF, that is 5 V, is the full-scale magnitude used when the lookup table is filled.
        /// </summary>
        private static double AD5734VREF { get { return 5.0 / 2; } }
        /// <summary>
        /// SPI addressing: device 2 with slaves 0, 1 and 2 holds the three AD5734 devices, and
        /// device 1, slave 0 the AD8400. The IF step attenuators (device 0) and the ABUS ADC read
        /// (device 1, slave 1) use literal indexes in their methods.
        /// </summary>
        private byte SPIDevIndexRFATTs { get { return 2; } }
        private byte SPISlaveIndexRFUpAtts { get { return 0; } }
        private byte SPISlaveIndexDownUpAttsVATT2And3 { get { return 1; } }
        private byte SPISlaveIndexDownUpAttsVATT1 { get { return 2; } }
        private byte SPIDeviceIndexAD8400 { get { return 1; } }
        private byte SPISlaveIndexAD8400 { get { return 0; } }
        /// <summary>
        /// Set by GenerateAD5734Lookup to 8192 and 16383, the codes for -5 V and about -0.0006 V.
        /// Raw writes in UpdateAD5734 must be 0 or lie between them. Both stay 0 until the first
        /// channel is constructed.
        /// </summary>
        private static ushort AD5734SafeDACMin { get; set; }
        private static ushort AD5734SafeDACMax { get; set; }
        /// <summary>
        /// These values go into the 3-bit register field at bit 19 of the 24-bit word built by
        /// BuildAD5734ControlData.
        /// </summary>
        private enum AD5734Register : int
        {
            DAC = 0,
            OutputRange = 0x01,
            PowerControl = 0x02,
            Control = 0x03,
        }

        /// <summary>
        /// Output selector for the 3-bit field at bit 16. All (4) is used only by ConfigureAD5734s,
        /// for the output-range write.
        /// </summary>
        private enum AD5734Channel : int
        {
            DAC0 = 0,
            DAC1 = 1,
            DAC2 = 2,
            DAC3 = 3,
            All = 4,
        }
        /// <summary>
        /// One table row: a DAC code and the voltage it gives, rounded to 4 decimals. The voltage
        /// is stored as float, so lookup comparisons run at float precision.
        /// </summary>
        private struct AD5734Lookup
        {
            public float OutputVoltage;
            public ushort DACValue;
        }

        /// <summary>
        /// Fills both halves in one pass over count 0 to 8191. Lower half: index count holds code
        /// 8191 - count with voltage code / 8192 * 5, and index 0 is forced to exactly 5.0; count 1
        /// gives code 8190 and 4.9988 V. Upper half: index 8192 + count holds code 16383 - count
        /// with voltage (16384 - code) / 8192 * -5; count 1 gives code 16382 and -0.0012 V.
        /// </summary>
        private static void GenerateAD5734Lookup()
        {
            // Guarded so only the first constructed channel builds the table. The safe code limits
            // are set in the same pass, so they too are valid only after that first construction.
            if (_dacLookup == null)
            {
                ushort half = (ushort)(AD5734Range / 2);

                _dacLookup = new AD5734Lookup[AD5734Range];
                for (ushort count = 0; count < half; count++)
                {
                    _dacLookup[count].DACValue = (ushort)(half - 1 - count);

                    if (count == 0)
                    {
                        _dacLookup[count].OutputVoltage = (float)AD5734Max;
                    }
                    else
                    {
                        _dacLookup[count].OutputVoltage = _dacLookup[count].DACValue;
                        _dacLookup[count].OutputVoltage /= half;
                        _dacLookup[count].OutputVoltage *= (float)(2 * AD5734VREF);
                        _dacLookup[count].OutputVoltage = (float)Math.Round(_dacLookup[count].OutputVoltage, 4, MidpointRounding.ToEven);
                    }

                    _dacLookup[half + count].DACValue = (ushort)(AD5734Range - 1 - count);
                    if (count == 0)
                    {
                        // The first upper-half code, 16383, becomes AD5734SafeDACMax, and the
                        // last, 8192, becomes AD5734SafeDACMin.
                        AD5734SafeDACMax = _dacLookup[half + count].DACValue;
                    }
                    else if (half - 1 == count)
                    {
                        AD5734SafeDACMin = _dacLookup[half + count].DACValue;
                    }

                    if (half - 1 == count)
                    {
                        // The last row is forced to exactly -5.0, matching the forced 5.0 at index
                        // 0, so both range ends are found exactly by the lookups.
                        _dacLookup[half + count].OutputVoltage = (float)AD5734Min;
                    }
                    else
                    {
                        _dacLookup[half + count].OutputVoltage = AD5734Range - _dacLookup[half + count].DACValue;
                        _dacLookup[half + count].OutputVoltage /= half;
                        _dacLookup[half + count].OutputVoltage *= (float)(-2 * AD5734VREF);
                        _dacLookup[half + count].OutputVoltage = (float)Math.Round(_dacLookup[half + count].OutputVoltage, 4, MidpointRounding.ToEven);
                    }
                }
            }
        }

        // convert voltage to dac value
        private static Boolean LookupAD5734Value(double val, out ushort lookup)
        {
            // Converts volts to the nearest code. Non-negative values scan the lower half from 5 V
            // down; negative values scan the upper half from -5 V up. The scan looks for the
            // adjacent pair that brackets the value and picks the nearer row by midpoint, ties
            // going to the higher voltage. For 0.0 the pair is 0 V and -0.0006 V with mid -0.0003,
            // giving code 0; -5.0 gives code 8192. With no match the result is false and lookup
            // stays 65535.
            Boolean ret = false;
            lookup = ushort.MaxValue;

            if (val >= 0)
            {
                // search for value in lower half of lookup (0 to 5 V)
                for (ushort i = 0; i < _dacLookup.Length / 2 && !ret; i++)
                {
                    if (_dacLookup[i].OutputVoltage >= val && _dacLookup[i + 1].OutputVoltage < val)
                    {
                        // haven't used rounding to prevent long data path delays
                        // Midpoint not used to prevent almost perfection to produce worst case output voltage!
                        double mid = (_dacLookup[i].OutputVoltage - _dacLookup[i + 1].OutputVoltage) / 2f + _dacLookup[i + 1].OutputVoltage;
                        ret = true;

                        if (val >= mid)
                        {
                            lookup = _dacLookup[i].DACValue;
                        }
                        else
                        {
                            lookup = _dacLookup[i + 1].DACValue;
                        }
                    }
                }
            }
            else
            {
                // search for value in upper half of lookup (-5 to 0 V)
                for (ushort i = (ushort)(_dacLookup.Length - 1); i >= _dacLookup.Length / 2 && !ret; i--)
                {
                    if (_dacLookup[i].OutputVoltage <= val && _dacLookup[i - 1].OutputVoltage > val)
                    {
                        ret = true;
                        // haven't used rounding to prevent long data path delays
                        // Midpoint not used to prevent almost perfection to produce worst case output voltage!
                        double mid = (_dacLookup[i].OutputVoltage - _dacLookup[i - 1].OutputVoltage) / 2f + _dacLookup[i - 1].OutputVoltage;

                        ret = true;
                        if (val >= mid)
                        {
                            lookup = _dacLookup[i - 1].DACValue;
                        }
                        else
                        {
                            lookup = _dacLookup[i].DACValue;
                        }
                    }
                }
            }

            return ret;
        }

        // convert dac value to voltage
        private Boolean LookupAD5734Value(ushort val, out double lookup)
        {
            // Reverse lookup by linear search. Codes 0 to 16383 each appear once in the table, so
            // any value masked to 14 bits is found; larger values return false with lookup set to
            // 65535.
            Boolean ret = false;
            lookup = ushort.MaxValue;

            for (ushort i = 0; i < _dacLookup.Length && !ret; i++)
            {
                if (_dacLookup[i].DACValue == val)
                {
                    ret = true;
                    lookup = _dacLookup[i].OutputVoltage;
                }
            }

            return ret;
        }

        /// <summary>
        /// Writes the 0 V code to one output. The 14-bit code is shifted left by 2 into the 16-bit
        /// data field, so code 0 goes out as 0. UpdateAD5734 calls this before throwing on a
        /// rejected value, so the output is left at this level.
        /// </summary>
        private void ResetVATTToMaximumAttenuation(byte dev, byte slave, AD5734Channel ch)
        {
            ushort dacValue;
            if (!LookupAD5734Value(VATTAD5734MaximumSafeValue, out dacValue))
            {
                throw new InvalidProgramException("Failed to lookup maximum attenuation value in volts!");
            }
            this.Log(LogStatus.Debug, "ResetVATTToMaximumAttenuation(Dev: {0}, slave: {1}, channel: {2})", dev, slave, ch);
            uint controlData = BuildAD5734ControlData(false, AD5734Register.DAC, ch, (ushort)(dacValue << 2));
            WriteSpiData(this.Id, false, dev, slave, controlData);
        }

        /// <summary>
        /// Updates the ad5734.
        /// </summary>
        /// <param name="dev">The dev.</param>
        /// <param name="slave">The slave.</param>
        /// <param name="ch">The channel.</param>
        /// <param name="value">The value.</param>
        /// <param name="quantity">The quantity.</param>
        /// <exception cref="ArgumentOutOfRangeException">value
        /// or
        /// value
        /// or
        /// quantity
        /// or
        /// Value for AD5734 needs to be in the restricted range of {0} and {1} volts
        /// or
        /// Value for AD5734 needs to be in the restricted range of {0} and {1} volts
        /// or
        /// Value for AD5734 needs to be in range of {0} and {1} volts
        /// or
        /// Value for AD5734 needs to be in the restricted range of {0:X4} and {1:X4}
        /// or
        /// Value for AD5734 needs to be in the restricted range of {0:X4} and {1:X4}
        /// or
        /// Raw value for AD5734 {0},{1},{2} needs to be in range of 0 and {3:X4} - {4:X4}
        /// or
        /// Raw value for AD5734 {0},{1},{2} needs to be in range of 0 and {3:X4} - {4:X4}</exception>
        private void UpdateAD5734(byte dev, byte slave, AD5734Channel ch, double value, AttenuationQuantity quantity)
        {
            // Default and Decibels both mean volts here. The value must lie in -5 to 5 and be at
            // most 0, so in effect -5 to 0; -2.5 V, for instance, is looked up and its code
            // written shifted left by 2. Every rejected voltage first resets this output to the 0
            // V code and then throws ArgumentOutOfRangeException.
            if (AttenuationQuantity.Default == quantity || AttenuationQuantity.Decibels == quantity)
            {
                if (value >= AD5734Min && value <= AD5734Max)
                {
                    if (value <= VATTAD5734MaximumSafeValue)
                    {
                        uint controlData;
                        ushort dacValue;

                        if (LookupAD5734Value(value, out dacValue))
                        {
                            controlData = BuildAD5734ControlData(false, AD5734Register.DAC, ch, (ushort)(dacValue << 2));
                            WriteSpiData(this.Id, false, dev, slave, controlData);
                        }
                        else
                        {
                            Log(LogStatus.Exception, "Unexpected failure to convert voltage to DAC value!");
                            throw new InvalidProgramException("Unexpected failure to convert voltage to DAC value!");
                        }
                    }
                    else
                    {
                        ResetVATTToMaximumAttenuation(dev, slave, ch);
                        Log(LogStatus.Exception, "Value for AD5734 needs to be in the restricted range of {0} and {1} volts", AD5734Min, VATTAD5734MaximumSafeValue);
                        throw new ArgumentOutOfRangeException("value", string.Format("Value for AD5734 needs to be in the restricted range of {0} and {1} volts", AD5734Min, VATTAD5734MaximumSafeValue));
                    }
                }
                else
                {
                    ResetVATTToMaximumAttenuation(dev, slave, ch);
                    Log(LogStatus.Exception, "Value for AD5734 needs to be in range of {0} and {1} volts", AD5734Min, AD5734Max);
                    throw new ArgumentOutOfRangeException("value", string.Format("Value for AD5734 needs to be in range of {0} and {1} volts", AD5734Min, AD5734Max));
                }
            }
            else
            {
                // Raw codes must be 0 or lie from 8192 to 16383, the table's negative-voltage
                // half. Code 8192 goes out as 0x8000 after the shift. Fractions are truncated by
                // the cast, and 16384 passes the first check but fails the second, so it is reset
                // and rejected.
                if (AttenuationQuantity.Raw == quantity)
                {
                    if (value >= 0 && value <= AD5734Range)
                    {
                        if (0 == value || (value >= AD5734SafeDACMin && value <= AD5734SafeDACMax))
                        {
                            uint controlData = BuildAD5734ControlData(false, AD5734Register.DAC, ch, (ushort)(((ushort)value) << 2));
                            WriteSpiData(this.Id, false, dev, slave, controlData);
                        }
                        else
                        {
                            ResetVATTToMaximumAttenuation(dev, slave, ch);
                            Log(LogStatus.Exception, "Value for AD5734 needs to be in the restricted range of {0:X4} and {1:X4}", AD5734SafeDACMin, AD5734SafeDACMax);
                            throw new ArgumentOutOfRangeException("value", string.Format("Value for AD5734 needs to be in the restricted range of {0:X4} and {1:X4}", AD5734SafeDACMin, AD5734SafeDACMax));
                        }
                    }
                    else
                    {
                        ResetVATTToMaximumAttenuation(dev, slave, ch);
                        Log(LogStatus.Exception, string.Format("Raw value for AD5734 {0},{1},{2} needs to be in range of 0 and {3:X4} - {4:X4}", dev, slave, ch, AD5734Range, (int)value));
                        throw new ArgumentOutOfRangeException("value", string.Format("Raw value for AD5734 {0},{1},{2} needs to be in range of 0 and {3:X4} - {4:X4}", dev, slave, ch, AD5734Range, (int)value));
                    }
                }
                else
                {
                    // Any other quantity throws without resetting the output.
                    Log(LogStatus.Exception, "Unit type not supported!");
                    throw new ArgumentException("Unit type not supported!", "quantity");
                }
            }
        }

        /// <summary>
        /// Queries the ad5734.
        /// </summary>
        /// <param name="dev">The dev.</param>
        /// <param name="slave">The slave.</param>
        /// <param name="ch">The channel.</param>
        /// <param name="quantity">The quantity.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="ArgumentException">Quantity {0} not supported!</exception>
        private void QueryAD5734(byte dev, byte slave, AD5734Channel ch, AttenuationQuantity quantity, out double value)
        {
            uint controlData;
            // Reads one output back with two transfers: a read command for the DAC register of
            // this output, then a Control-register command. Only the second response is kept and
            // decoded.
            controlData = this.BuildAD5734ControlData(true, AD5734Register.DAC, ch, 0);
            uint response;
            this.ReadSpiData(this.Id, true, dev, slave, controlData, out response);
            controlData = this.BuildAD5734ControlData(false, AD5734Register.Control, AD5734Channel.DAC0, 0);
            this.ReadSpiData(this.Id, true, dev, slave, controlData, out response);

            // dac is 14 bits but have been passed on a 16 bit
            if (AttenuationQuantity.Default == quantity || AttenuationQuantity.Decibels == quantity)
            {
                // The code sits in bits 2 to 15 of the response. Shifting right by 2 and masking
                // with 16383 recovers it; for example 0x8000 gives 8192, which the table maps to
                // -5 V. Every 14-bit code is in the table, so each masked value is found.
                if (!LookupAD5734Value((ushort)(response >> 2 & (AD5734Range - 1)), out value))
                {
                    Log(LogStatus.Exception, "Unexpected lookup to voltage from DAC value failed");
                    throw new InvalidProgramException("Unexpected lookup to voltage from DAC value failed");
                }
            }
            else if (AttenuationQuantity.Raw == quantity)
            {
                // Raw mode returns the 14-bit code itself as a double, with no table conversion.
                value = response >> 2 & (AD5734Range - 1);
            }
            else
            {
                Log(LogStatus.Exception, string.Format("Quantity {0} not supported!", quantity));
                throw new ArgumentException(string.Format("Quantity {0} not supported!", quantity), "quantity");
            }
        }

        /// <summary>
        /// Applies the up down converter power gain adjustment.
        /// </summary>
        /// <param name="conv">The converter to adjust.</param>
        /// <param name="adj">The adjustment value.</param>
        /// <param name="quantity">Indicates what the units of the attenution value are for the AD5734 path (default).</param>
        /// <exception cref="ArgumentOutOfRangeException">adj
        /// or
        /// conv
        /// or
        /// Adjustment value for IF control out of range!</exception>
        public void ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl conv, double adj, AttenuationQuantity quantity = AttenuationQuantity.Default)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.ApplyUpDownConverterPowerGainAdjustment({0}, {1}, {2})", conv, adj, quantity);
            if (this.IFDaughterBoardFitted)
            {
                if (this.PowerApplied == true)
                {
                    // The five VATT converters go to the AD5734 output currently picked by
                    // UsingPrimary, so earlier set or toggle calls decide which output changes.
                    // The two IF step attenuators are written over SPI device 0: slave 0 for
                    // IFVATT1UC and slave 1 for IFVATT4DC.
                    switch (conv)
                    {
                        case UpDownPowerGainControl.VATT2UC:
                        case UpDownPowerGainControl.VATT3UC:
                        case UpDownPowerGainControl.VATT1DC:
                        case UpDownPowerGainControl.VATT2DC:
                        case UpDownPowerGainControl.VATT3DC:
                            {
                                // Single finds the one entry the constructor created for this
                                // converter.
                                var vattControlInfo = _listRFVATTControlInfo.Single(x => x.Converter == conv);
                                UpdateAD5734(vattControlInfo.DeviceSPIAddress, vattControlInfo.SlaveSPIAddress, vattControlInfo.UsingPrimary ? vattControlInfo.Primary : vattControlInfo.Secondary, adj, quantity);
                            }
                            break;
                        case UpDownPowerGainControl.IFVATT1UC:
                        case UpDownPowerGainControl.IFVATT4DC:
                            if (AttenuationQuantity.Decibels == quantity || AttenuationQuantity.Default == quantity)
                            {
                                if (adj >= MinPE437111Attenuation && adj <= MaxPE437111Attenuation)
                                {
                                    // Only quarter-dB steps pass, checked by exact comparison of
                                    // the fractional part from Helpers.GetFractional. For example
                                    // 10.25 passes and 10.3 throws ArgumentOutOfRangeException.
                                    double frac = Helpers.GetFractional(adj);
                                    if (frac.Equals(0.0) || frac.Equals(0.25) || frac.Equals(0.5) || frac.Equals(0.75))
                                    {
                                        // The cache keeps dB before scaling. 10.25 dB becomes step
                                        // count 41, which is passed through Helpers.ReverseBits
                                        // with width 8 and then written.
                                        _cachedAttenuatorValues[conv] = adj;
                                        adj *= 4.0;
                                        int fixedAdj = Helpers.ReverseBits((int)adj, 8);
                                        WriteSpiData(this.Id, false, 0, conv == UpDownPowerGainControl.IFVATT1UC ? (byte)0 : (byte)1, (uint)fixedAdj);
                                    }
                                    else
                                    {
                                        Log(LogStatus.Exception, "Attenuator step can only be .0, .25, .5 or .75!");
                                        throw new ArgumentOutOfRangeException("adj", "Attenuator step can only be .0, .25, .5 or .75!");
                                    }
                                }
                                else
                                {
                                    Log(LogStatus.Exception, "Adjustment value for IF control out of range!");
                                    throw new ArgumentOutOfRangeException("adj", "Adjustment value for IF control out of range!");
                                }
                            }
                            else if (AttenuationQuantity.Raw == quantity)
                            {
                                // Raw step codes 0 to 255 get the same Helpers.ReverseBits
                                // treatment. The cache keeps code / 4 so a Decibels query returns
                                // quarter-dB units; raw 41 caches 10.25. The cast truncates
                                // fractions for the write but not for the cache.
                                if (adj >= 0 && adj <= 255)
                                {
                                    _cachedAttenuatorValues[conv] = adj / 4.0;
                                    WriteSpiData(this.Id, false, 0, conv == UpDownPowerGainControl.IFVATT1UC ? (byte)0 : (byte)1, (uint)Helpers.ReverseBits((int)adj, 8));
                                }
                                else
                                {
                                    Log(LogStatus.Exception, "Adjustment value for IF control out of range!");
                                    throw new ArgumentOutOfRangeException("adj", "Adjustment value for IF control out of range!");
                                }
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Quantity type not supported");
                                throw new ArgumentException("Quantity type not supported", "quantity");
                            }
                            break;
                        default:
                            Log(LogStatus.Exception, "Invalid gain control selected!");
                            throw new ArgumentOutOfRangeException("conv", "Invalid gain control selected!");
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Power must be applied prior to adjusting power/gain");
                    throw new InvalidOperationException("Power must be applied prior to adjusting power/gain");
                }
            }
            else
            {
                Log(LogStatus.Exception, "Operation not supported when DUT IF daughter board not fitted.");
                throw new InvalidOperationException("Operation not supported when DUT IF daughter board not fitted.");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.ApplyUpDownConverterPowerGainAdjustment()");
        }

        /// <summary>
        /// Packs a 24-bit AD5734 command: read flag at bit 23, register in 3 bits from bit 19,
        /// output in 3 bits from bit 16, and 16 data bits from bit 0. For example, writing code
        /// 8192 to DAC2 gives register 0, output 2 and data 0x8000, which is 0x028000. WriteSpiData
        /// or ReadSpiData then puts the word into the SPI data field.
        /// </summary>
        private uint BuildAD5734ControlData(bool read, AD5734Register register, AD5734Channel channel, ushort data)
        {
            uint controlData = 0;
            Helpers.ApplyBitValue(ref controlData, 23, read);
            Helpers.InsertBits(ref controlData, (uint)register, 19, 3);
            Helpers.InsertBits(ref controlData, (uint)channel, 16, 3);
            Helpers.InsertBits(ref controlData, data, 0, 16);
            return controlData;
        }

        /// <summary>
        /// Queries the up down converter power gain adjustment.
        /// </summary>
        /// <param name="conv">The converter to query.</param>
        /// <param name="adj">The adjustment value.</param>
        /// <param name="quantity">Indicates what the units of the attenution value are for the AD5734 path (default).</param>
        /// <exception cref="ArgumentOutOfRangeException">conv</exception>
        public void QueryUpDownConverterPowerGainAdjustment(UpDownPowerGainControl conv, out double adj, AttenuationQuantity quantity = AttenuationQuantity.Default)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.QueryUpDownConverterPowerGainAdjustment({0})", conv);
            if (this.IFDaughterBoardFitted)
            {
                if (this.PowerApplied == true)
                {
                    // VATT queries read the selected AD5734 output back over SPI. IF attenuator
                    // queries return the cache left by the apply method or by power-up, in dB or
                    // times 4 for raw; 10.25 dB reads back as raw 41.
                    switch (conv)
                    {
                        case UpDownPowerGainControl.VATT2UC:
                        case UpDownPowerGainControl.VATT3UC:
                        case UpDownPowerGainControl.VATT1DC:
                        case UpDownPowerGainControl.VATT2DC:
                        case UpDownPowerGainControl.VATT3DC:
                            {
                                var vattControlInfo = _listRFVATTControlInfo.Single(x => x.Converter == conv);
                                QueryAD5734(vattControlInfo.DeviceSPIAddress, vattControlInfo.SlaveSPIAddress, vattControlInfo.UsingPrimary ? vattControlInfo.Primary : vattControlInfo.Secondary, quantity, out adj);
                            }
                            break;
                        case UpDownPowerGainControl.IFVATT1UC:
                        case UpDownPowerGainControl.IFVATT4DC:
                            if (AttenuationQuantity.Decibels == quantity || AttenuationQuantity.Default == quantity)
                            {
                                adj = _cachedAttenuatorValues[conv];
                            }
                            else if (AttenuationQuantity.Raw == quantity)
                            {
                                adj = _cachedAttenuatorValues[conv];
                                adj *= 4.0;
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Quantity type not supported");
                                throw new ArgumentException("Quantity type not supported", "quantity");
                            }
                            break;
                        default:
                            Log(LogStatus.Exception, "Invalid gain control selected!");
                            throw new ArgumentOutOfRangeException("conv", "Invalid gain control selected!");
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Power must be applied prior to querying power/gain adjustment values");
                    throw new InvalidOperationException("Power must be applied prior to querying power/gain adjustment values");
                }
            }
            else
            {
                Log(LogStatus.Exception, "Operation not supported when DUT IF daughter board not fitted.");
                throw new InvalidOperationException("Operation not supported when DUT IF daughter board not fitted.");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.QueryUpDownConverterPowerGainAdjustment() : {0}", adj);
        }

        /// <summary>
        /// Picks the parent card's control register for this channel: the A register for channel A,
        /// the B register for any other id. Per-channel bits such as loopback, filters, VATT
        /// selection and the ABUS mux go through it.
        /// </summary>
        private CIUChannelCard.RegisterDUTIFControl DUTIFControlRegister
        {
            get
            {
                if (this.Id == Channel.A)
                {
                    return Parent.DUTIFControlMostlyChannelARegister;
                }
                else
                {
                    return Parent.DUTIFControlMostlyChannelBRegister;
                }
            }
        }

        /// <summary>
        /// Edits a copy of the control register value. Mux position 1 to 16 becomes 0 to 15 in the
        /// 4-bit field starting at BitFPGAABUSMux0. One of the up- and down-converter ABUS enable
        /// bits is set and the other cleared. Positions outside 1 to 16 throw
        /// InvalidProgramException.
        /// </summary>
        private void ApplyABUSMuxSettings(ref uint register, byte muxSwitch, bool upConverterPath)
        {
            if (1 <= muxSwitch && muxSwitch <= 16)
            {
                muxSwitch -= 1;
                Helpers.InsertBits(ref register, muxSwitch, RegisterDUTIFControl.BitFPGAABUSMux0, 4);
                Helpers.ApplyBitValue(ref register, RegisterDUTIFControl.BitUpConverterABUSEnable, upConverterPath);
                Helpers.ApplyBitValue(ref register, RegisterDUTIFControl.BitDownConverterABUSEnable, !upConverterPath);
            }
            else
            {
                Log(LogStatus.Exception, "Bad values for ABUS MUX");
                throw new InvalidProgramException("Bad values for ABUS MUX");
            }
        }

        /// <summary>
        /// Builds the 32-bit SPI word (direction at bit 31, device index at bit 29 and slave index
        /// at bit 27 in 2-bit fields, data in the low 24 bits). It sends the word as :DUTIF:SPI:WR?
        /// with channel 0 for A and 1 for any other id. Any status other than NoError is logged and
        /// raised as CIUException, so callers stop at the failing transfer.
        /// </summary>
        private void WriteSpiData(Channel id, bool read, byte devIndex, byte slaveIndex, uint data)
        {
            uint query = 0;
            Helpers.ApplyBitValue(ref query, RegisterChannelCardDUTSPI.BitDir, read);
            Helpers.InsertBits(ref query, devIndex, RegisterChannelCardDUTSPI.BitsDevIdx, 2);
            Helpers.InsertBits(ref query, slaveIndex, RegisterChannelCardDUTSPI.BitsSlaveIdx, 2);
            Helpers.InsertBits(ref query, data, RegisterChannelCardDUTSPI.BitsDataB7B0, 24);

            CIUVisaClient.ScpiErrorCodes ret = this.Visa.Query(string.Format(":DUTIF:SPI:WR? {0},{1}", (id == Channel.A ? 0 : 1), query));
            if (ret != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                Log(LogStatus.Exception, "Failed to write SPI data {0}", ret);
                throw new CIUException(string.Format("Failed to write SPI data {0}", ret));
            }
            Log(LogStatus.Debug, "WriteSpiData(ID: {0}, dev: {1}, slave: {2}, data: {3:X8})", id, devIndex, slaveIndex, query);
        }

        /// <summary>
        /// Uses the same word layout as WriteSpiData but sends :DUTIF:SPI:RD? and returns the reply
        /// in response. A status other than NoError is logged and raised as CIUException, so
        /// callers never use a failed reply.
        /// </summary>
        private void ReadSpiData(Channel id, bool read, byte devIndex, byte slaveIndex, uint data, out uint response)
        {
            uint query = 0;
            Helpers.ApplyBitValue(ref query, RegisterChannelCardDUTSPI.BitDir, read);
            Helpers.InsertBits(ref query, devIndex, RegisterChannelCardDUTSPI.BitsDevIdx, 2);
            Helpers.InsertBits(ref query, slaveIndex, RegisterChannelCardDUTSPI.BitsSlaveIdx, 2);
            Helpers.InsertBits(ref query, data, RegisterChannelCardDUTSPI.BitsDataB7B0, 24);

            CIUVisaClient.ScpiErrorCodes ret = this.Visa.Query(string.Format(":DUTIF:SPI:RD? {0},{1}", (id == Channel.A ? 0 : 1), query), out response);
            if (ret != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                Log(LogStatus.Exception, "Failed to read SPI data {0}", ret);
                throw new CIUException(string.Format("Failed to read SPI data {0}", ret));
            }
            Log(LogStatus.Debug, "ReadSpiData(ID: {0}, dev: {1}, slave: {2}, query: {3:X8}, response: {4:X8})", id, devIndex, slaveIndex, query, response);
        }

        /// <summary>
        /// Queries the abus.
        /// </summary>
        /// <param name="measurement">The measurement.</param>
        /// <param name="adc">The adc.</param>
        public void QueryABUSADC(ABUSMeasurements measurement, out short adc)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.QueryABUSADC({0})", measurement);
            // SampleABUSADC calls the internal method directly, so its samples are not logged one
            // by one.
            this.QueryABUSADCInternal(measurement, out adc);
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.QueryABUSADC() : {0}", adc);
        }

        /// <summary>
        /// Routes one ABUS signal to the ADC and reads it. The four mux bits are cleared in the
        /// register, which is then read back; ApplyABUSMuxSettings edits the local copy, and one
        /// Update writes it back. A read from SPI device 1, slave 1 then returns the sample, of
        /// which only the low 16 bits are kept, as a signed short.
        /// </summary>
        private void QueryABUSADCInternal(ABUSMeasurements measurement, out short adc)
        {
            this.DUTIFControlRegister.ClearBit(RegisterDUTIFControl.BitFPGAABUSMux0, RegisterDUTIFControl.BitFPGAABUSMux1, RegisterDUTIFControl.BitFPGAABUSMux2, RegisterDUTIFControl.BitFPGAABUSMux3);
            uint data = this.DUTIFControlRegister.Query();

            // Each mux position carries two signals, chosen by the up/down enable bits: true
            // selects the up-converter signal, false the down-converter one. For example,
            // ABUS_VD_AMP3UC is position 16 with up-converter enable, which puts 15 in the mux
            // field.
            switch (measurement)
            {
                // Detector readings on Down-Converter (and loopback)
                case ABUSMeasurements.LO_DET_UC:
                    ApplyABUSMuxSettings(ref data, 1, true);
                    break;
                case ABUSMeasurements.LO_DET_DC:
                    ApplyABUSMuxSettings(ref data, 1, false);
                    break;
                case ABUSMeasurements.UC_DET:
                    ApplyABUSMuxSettings(ref data, 2, true);
                    break;
                case ABUSMeasurements.DC_DET:
                    ApplyABUSMuxSettings(ref data, 2, false);
                    break;
                case ABUSMeasurements.LOOPBACK_DET:
                    ApplyABUSMuxSettings(ref data, 3, true);
                    break;
                case ABUSMeasurements.TEMP_SENSE:
                    ApplyABUSMuxSettings(ref data, 3, false);
                    break;

                case ABUSMeasurements.ABUS_P3V3_UC_IF:
                    ApplyABUSMuxSettings(ref data, 4, true);
                    break;
                case ABUSMeasurements.ABUS_P6V0_DC_IF:
                    ApplyABUSMuxSettings(ref data, 4, false);
                    break;
                case ABUSMeasurements.ABUS_P6V0_UC_IF:
                    ApplyABUSMuxSettings(ref data, 5, true);
                    break;
                case ABUSMeasurements.ABUS_P3V3_DC_RF:
                    ApplyABUSMuxSettings(ref data, 5, false);
                    break;
                case ABUSMeasurements.ABUS_P3V3_UC_RF:
                    ApplyABUSMuxSettings(ref data, 6, true);
                    break;
                case ABUSMeasurements.ABUS_N2V5_DC_RF:
                    ApplyABUSMuxSettings(ref data, 6, false);
                    break;
                case ABUSMeasurements.ABUS_N2V5_UC_RF:
                    ApplyABUSMuxSettings(ref data, 7, true);
                    break;
                case ABUSMeasurements.ABUS_P3V3_DC_IF:
                    ApplyABUSMuxSettings(ref data, 7, false);
                    break;
                case ABUSMeasurements.ABUS_P3V3_LOOPBACK:
                    ApplyABUSMuxSettings(ref data, 8, true);
                    break;
                case ABUSMeasurements.ABUS_P5V0:
                    ApplyABUSMuxSettings(ref data, 8, false);
                    break;
                case ABUSMeasurements.ABUS_P3V3_AMP1CLO:
                    ApplyABUSMuxSettings(ref data, 9, true);
                    break;
                case ABUSMeasurements.ABUS_N4V0:
                    ApplyABUSMuxSettings(ref data, 9, false);
                    break;
                case ABUSMeasurements.ABUS_P3V3_LO:
                    ApplyABUSMuxSettings(ref data, 10, true);
                    break;
                case ABUSMeasurements.ABUS_P8V0:
                    ApplyABUSMuxSettings(ref data, 10, false);
                    break;
                case ABUSMeasurements.ABUS_N4V0_LO:
                    ApplyABUSMuxSettings(ref data, 11, true);
                    break;
                case ABUSMeasurements.ABUS_P3V3:
                    ApplyABUSMuxSettings(ref data, 11, false);
                    break;
                case ABUSMeasurements.ABUS_VD_AMP2CLO:
                    ApplyABUSMuxSettings(ref data, 12, true);
                    break;
                case ABUSMeasurements.ABUS_VD_AMP1DC:
                    ApplyABUSMuxSettings(ref data, 12, false);
                    break;
                case ABUSMeasurements.ABUS_VG2_AMP2CLO:
                    ApplyABUSMuxSettings(ref data, 13, true);
                    break;
                case ABUSMeasurements.ABUS_VD_AMP2DC:
                    ApplyABUSMuxSettings(ref data, 13, false);
                    break;
                case ABUSMeasurements.ABUS_VD_AMP3CLO:
                    ApplyABUSMuxSettings(ref data, 14, true);
                    break;
                case ABUSMeasurements.ABUS_VD_AMP4UC:
                    ApplyABUSMuxSettings(ref data, 14, false);
                    break;
                case ABUSMeasurements.ABUS_VG2_AMP3CLO:
                    ApplyABUSMuxSettings(ref data, 15, true);
                    break;
                case ABUSMeasurements.ABUS_P7V1:
                    ApplyABUSMuxSettings(ref data, 15, false);
                    break;
                case ABUSMeasurements.ABUS_VD_AMP3UC:
                    ApplyABUSMuxSettings(ref data, 16, true);
                    break;
                case ABUSMeasurements.ABUS_P5V6_LO:
                    ApplyABUSMuxSettings(ref data, 16, false);
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid measurement requested");
                    throw new ArgumentException("Invalid measurement requested", "measurement");
            }
            this.DUTIFControlRegister.Update(data);

            uint response;
            ReadSpiData(this.Id, true, 1, 1, 0x00, out response);
            // The cast keeps only the low 16 bits of the 32-bit response.
            adc = (short)response;
        }

        /// <summary>
        /// Queries the abus.
        /// </summary>
        /// <param name="measurement">The measurement.</param>
        /// <param name="adc">The adc.</param>
        public void QueryABUSADC(ABUSMeasurements measurement, out double adc)
        {
            // Converts the raw 16-bit reading to volts on a 5 V scale through
            // Helpers.ConvertADCReading. Measurements whose enum value is not above DC_DET are
            // then mapped from the 0 to 5 range onto -4 to 5 by Helpers.Interpolate. EnableRFPaths
            // compares this volt value for ABUS_VD_AMP3UC with 3.26.
            adc = 0;
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.QueryABUSADC({0})", measurement);
            short val;
            QueryABUSADC(measurement, out val);

            // Negative detectors need to be converted -4 dB to +5 dB
            if (measurement <= ABUSMeasurements.DC_DET)
            {
                adc = Helpers.ConvertADCReading(val, 16, 5); // 5V adc
                adc = Helpers.Interpolate(adc, 0, 5, -4, 5); // divide to get back to 0-5 then insert to its new range
            }
            else
            {
                adc = Helpers.ConvertADCReading(val, 16, 5); // 5V adc
            }

            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.QueryABUSADC() : {0}", adc);
        }

        /// <summary>
        /// Enables the radio frequency (RF) paths specified at initialisation on this channel
        /// and for the diplex paired channel if appropriate.
        /// </summary>
        protected override void EnableRFPaths()
        {
            // Two flags derived from the stored paths drive the rest of the method. loopback means
            // TX from Front_IFIn with Loopback. bypassConverter means TX from Front_IFIn with
            // BypassConverter, or RX from Rear_IFIn when the TX options contain BypassConverter.
            bool loopback = false;
            bool bypassConverter = false;

            // ampUnderVoltage records that at least one AMP3UC polling attempt failed, and
            // ampIssueResolved that a later attempt then succeeded. Together they decide the
            // metrics and whether the path is shut down.
            bool ampUnderVoltage = false;
            bool ampIssueResolved = false;

            // PathEnables counts every call. SuccessfulPathEnables counts only calls that finish
            // without an unresolved under-voltage, so a thrown exception or a tolerated failure
            // leaves the two apart.
            _metrics.PathEnables++;

            if (this.Parent.IsV2)
            {
                Log(LogStatus.Info, "Enabling V2");
            }

            // Both directions must be configured, by two SetRFPath calls or one single-path call.
            // Otherwise InvalidProgramException is thrown before any register is written.
            if (_txPath.configured == true
            && _rxPath.configured == true)
            {
                // ensure paths are valid duplex paths
                if (_txPath.notUsed == false
                && _rxPath.notUsed == false)
                {
                    // When both directions are in use, IFInOutTDD must be on both or on neither.
                    // ValidateRFPath sees one path at a time and cannot check this.
                    if (_txPath.options.Contains(ConnectionOption.IFInOutTDD)
                    && _rxPath.options.Contains(ConnectionOption.IFInOutTDD) == false)
                    {
                        Log(LogStatus.Exception, "ConnectionOption.IFInOutTDD must be applied to both TX and RX paths");
                        throw new ArgumentException("ConnectionOption.IFInOutTDD must be applied to both TX and RX paths");
                    }

                    if (_txPath.options.Contains(ConnectionOption.IFInOutTDD) == false
                    && _rxPath.options.Contains(ConnectionOption.IFInOutTDD))
                    {
                        Log(LogStatus.Exception, "ConnectionOption.IFInOutTDD must be applied to both TX and RX paths");
                        throw new ArgumentException("ConnectionOption.IFInOutTDD must be applied to both TX and RX paths");
                    }
                }

                // prior path to DUT
                if ((Connector.Front_IFIn == _txPath.input && _txPath.notUsed == false))
                {
                    if (this._txPath.options.Contains(ConnectionOption.BypassConverter) == true)
                    {
                        bypassConverter = true;
                    }
                    if (this._txPath.options.Contains(ConnectionOption.Loopback) == true)
                    {
                        loopback = true;
                    }
                }

                // RST-304
                // Cater for IF-IN -> RF-Rx -> If-Out usage when not using loopback feature
                if (_rxPath.notUsed == false)
                {
                    // Reads _txPath.options even when TX is unused; SetRFPath gives an unused TX
                    // path an empty array for exactly this case.
                    if (_rxPath.input == Connector.Rear_IFIn && this._txPath.options.Contains(ConnectionOption.BypassConverter) == true)
                    {
                        bypassConverter = true;
                    }
                }

                // Register writes start here. SW4 set and SW6 cleared form the starting switch
                // state, which the TX routing below may change.
                this.Parent.SetRFOptionRRH(this.Id, false);
                Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW4CtrlFPGA);
                // Bit 0 needs to be logic 0 in order to allow switching to Channel Card IF bypass mode PA402-1457
                Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW6CtrlFPGAFixed);

                // With the converter in use, the IF supplies go on. Loopback then turns off the LO
                // and RF amplifier supplies and turns on the loopback supply, while a normal route
                // does the opposite and adds the AMP3UC check. With bypass, all converter,
                // loopback and RF supplies are cleared and loopback mode is switched off.
                if (bypassConverter == false)
                {
                    Parent.PowerControlRegister.SetBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterIFEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterIFEnable, RegisterChannelCardEnablePowerControl.BitDownconverterIFEnable, RegisterChannelCardEnablePowerControl.BitUpconverterIFEnable);

                    if (loopback == true)
                    {
                        Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitAmp2CLOEnable, RegisterChannelCardEnablePowerControl.BitAmp3CLOEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterRFEnable, RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable, RegisterChannelCardEnablePowerControl.BitLOEnable);
                        Parent.PowerControlRegister.SetBit(RegisterChannelCardEnablePowerControl.BitP5V6LoopBackEnable);
                        // Loopback mode is switched on only after the RF amplifier and LO enables
                        // are cleared and the loopback supply is set.
                        EnableLoopbackMode_WORKAROUND(true);
                    }
                    else
                    {
                        Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP5V6LoopBackEnable);

                        // AMP2 CLO, LO and the up-converter RF 3.3 V supply are enabled before
                        // polling, and that supply is the one pulsed between attempts. AMP3 CLO
                        // and the down-converter RF supply are enabled only once the check is
                        // over.
                        Parent.PowerControlRegister.SetBit(RegisterChannelCardEnablePowerControl.BitAmp2CLOEnable, RegisterChannelCardEnablePowerControl.BitLOEnable);
                        Parent.PowerControlRegister.SetBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable);

                        // check VD_AMP3UC voltage, power cycle if required
                        bool bVoltAmpStable = false;
                        double dRecordedVoltage = 0.0;
                        // Up to three attempts, each polling ABUS_VD_AMP3UC for up to 1000 ms with
                        // 10 ms sleeps while it reads below 3.26 V. A failed attempt pulses the
                        // up-converter RF supply off for 10 ms and back on. For example, a failed
                        // first attempt followed by a stable second one sets both ampUnderVoltage
                        // and ampIssueResolved.
                        for(int attempt=0; attempt<NumberOfAMP3UCRetries && bVoltAmpStable==false; attempt++)
                        {
                            DateTime dtStart = DateTime.Now;
                            // Elapsed time is measured from DateTime.Now, so each attempt can run
                            // slightly over 1000 ms by the length of the last ADC query.
                            while (bVoltAmpStable == false && DateTime.Now - dtStart < AMP3StabilisationPeriod)
                            {
                                QueryABUSADC(ABUSMeasurements.ABUS_VD_AMP3UC, out dRecordedVoltage);
                                if (dRecordedVoltage < MinimumAMP3UCReadingWhenPowered)											
                                {
                                    Log(LogStatus.Warning, "ABUS_VD_AMP3UC below expected levels - {0}", dRecordedVoltage);
                                    System.Threading.Thread.Sleep(10);
                                }
                                else
                                {
                                    bVoltAmpStable = true;
                                    if (ampUnderVoltage)
                                    {
                                        ampIssueResolved = true;
                                    }
                                    Log(LogStatus.Info, "ABUS_VD_AMP3UC stable at {0} after {1}", dRecordedVoltage, (DateTime.Now - dtStart));
                                }
                            }
                            if (bVoltAmpStable == false)
                            {
                                ampUnderVoltage = true;
                                // The V2 and non-V2 branches make the same register writes and
                                // differ only in their log text.
                                if (Parent.IsV2)
                                {
                                    Log(LogStatus.Warning, string.Format("ABUS_VD_AMP3UC below expected levels after {0} - reasserting control lines (V2)", AMP3StabilisationPeriod));
                                    Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable);
                                    System.Threading.Thread.Sleep(10);
                                    Parent.PowerControlRegister.SetBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable);
                                }
                                else
                                {
                                    Log(LogStatus.Warning, string.Format("ABUS_VD_AMP3UC below expected levels after {0} - reasserting control lines", AMP3StabilisationPeriod));
                                    Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable);
                                    System.Threading.Thread.Sleep(10);
                                    Parent.PowerControlRegister.SetBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable);
                                }
                            }
                        }
                        if (bVoltAmpStable == false)
                        {
                            Log(LogStatus.Error, "ABUS_VD_AMP3UC not stable!");
                        }

                        // An unresolved under-voltage either throws CIUVoltageException after the
                        // shutdown sequence, when ActiveBiasUnderVoltException is true, or carries
                        // on with only the error logged above. In that second case the enable
                        // completes but is not counted as successful.
                        if (ampUnderVoltage)
                        {
                            _metrics.AMP3UnderVoltageIssues++;
                            if (ampIssueResolved)
                            {
                                _metrics.AMP3UnderVoltageIssuesRecoveredAfterRetries++;
                            }
                            else if (this.ActiveBiasUnderVoltException)
                            {
                                //shutdown to prevent heat disaster
                                Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable);
                                // The shutdown sequence clears the AMP2 CLO and LO enables, sets
                                // the loopback supply bit and clears all four IF enables. It then
                                // sets SW6 and clears SW4 before throwing.
                                Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitAmp2CLOEnable, RegisterChannelCardEnablePowerControl.BitLOEnable);
                                Parent.PowerControlRegister.SetBit(RegisterChannelCardEnablePowerControl.BitP5V6LoopBackEnable);
                                Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterIFEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterIFEnable, RegisterChannelCardEnablePowerControl.BitDownconverterIFEnable, RegisterChannelCardEnablePowerControl.BitUpconverterIFEnable);
                                Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW6CtrlFPGAFixed);
                                Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW4CtrlFPGA);
                                Log(LogStatus.Exception, string.Format("ABUS_VD_AMP3UC not recovered after {0} retries - last recorded voltage {1}, required minimum of {2}", NumberOfAMP3UCRetries, dRecordedVoltage, MinimumAMP3UCReadingWhenPowered));
                                throw new CIUVoltageException(string.Format("Active bias issue detected on Channel Card{0}, Channel {1}", Parent.BoardId, Id), "ABUS_VD_AMP3UC", dRecordedVoltage, MinimumAMP3UCReadingWhenPowered);
                            }
                        }
                        // Reached both after a stable reading and after a tolerated failure, so
                        // AMP3 CLO is powered in either case.
                        Parent.PowerControlRegister.SetBit(RegisterChannelCardEnablePowerControl.BitAmp3CLOEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterRFEnable);
                    }
                }
                else
                {
                    Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterIFEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterIFEnable, RegisterChannelCardEnablePowerControl.BitDownconverterIFEnable, RegisterChannelCardEnablePowerControl.BitUpconverterIFEnable);
                    Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP5V6LoopBackEnable);
                    Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitAmp2CLOEnable, RegisterChannelCardEnablePowerControl.BitAmp3CLOEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterRFEnable, RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable, RegisterChannelCardEnablePowerControl.BitLOEnable);
                    EnableLoopbackMode_WORKAROUND(false);
                }

                // TX routes start only at Front_IFIn. Bypass clears SW2And7. Otherwise SW2And7 is
                // set and the output decides the rest: Front_DUTInOut clears SW4, and with
                // IFInOutTDD clears SW6 and routes the card trigger to the customer IF switch,
                // else sets SW6. Rear_IFOut sets SW4, and Front_IFOut clears SW1And5 and sets SW3.
                if (_txPath.notUsed == false)
                {
                    if (Connector.Front_IFIn == _txPath.input)
                    {
                        if (_txPath.options.Contains(ConnectionOption.BypassConverter))
                        {
                            Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW2And7CtrlFPGA);
                        }
                        else
                        {
                            Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW2And7CtrlFPGA);

                            switch (_txPath.output)
                            {
                                // Tx
                                case Connector.Front_DUTInOut:
                                    Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW4CtrlFPGA);

                                    if (_txPath.options.Contains(ConnectionOption.IFInOutTDD))
                                    {
                                        Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW6CtrlFPGAFixed);
                                        Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitRouteCtrlCardTrigToCustIFSwitch);
                                    }
                                    else
                                    {
                                        Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitRouteCtrlCardTrigToCustIFSwitch);
                                        Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW6CtrlFPGAFixed);
                                    }
                                    break;
                                case Connector.Rear_IFOut:
                                    Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW4CtrlFPGA);
                                    break;
                                case Connector.Front_IFOut:
                                    Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW1And5CtrlFPGA);
                                    Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW3CtrlFPGA);
                                    break;
                                default:
                                    Log(LogStatus.Exception, "Invalid connection output option {0}", _txPath.output);
                                    throw new InvalidOperationException(string.Format("Invalid connection output option {0}", _txPath.output));
                            }
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Invalid connection option {0}", _txPath.input);
                        throw new InvalidOperationException(string.Format("Invalid connection option {0}", _txPath.input));
                    }
                }

                // Rx path:
                if (_rxPath.notUsed == false)
                {
                    switch (_rxPath.input)
                    {
                        case Connector.Front_DUTInOut:
                            Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW1And5CtrlFPGA);

                            if (_rxPath.output == Connector.Front_IFOut)
                            {
                                Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW3CtrlFPGA);
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Invalid connection output option {0}", _rxPath.output);
                                throw new InvalidOperationException(string.Format("Invalid connection output option {0}", _rxPath.output));
                            }
                            break;
                        case Connector.Rear_IFIn:
							if (bypassConverter)
							{
								Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW1And5CtrlFPGA);
							}
                            else
                            {
								Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW1And5CtrlFPGA);
                                if (_rxPath.output == Connector.Front_IFOut)
                                {
                                    Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW3CtrlFPGA);
                                }
                                else
                                {
                                    Log(LogStatus.Exception, "Invalid connection output option {0}", _rxPath.output);
                                    throw new InvalidOperationException(string.Format("Invalid connection output option {0}", _rxPath.output));
                                }
                            }
                            break;
                        default:
                            Log(LogStatus.Exception, "Invalid connection option {0}", _rxPath.input);
                            throw new InvalidOperationException(string.Format("Invalid connection option {0}", _rxPath.input));
                    }
                }

                // Path filters
                if (bypassConverter == false)
                {
                    if (loopback == true)
                    {
                        Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW8Ctrl);
                    }
                    else
                    {
                        // TX settings
                        if (_txPath.options.Contains(ConnectionOption.ConverterLowRFFilter)
                        || _txPath.options.Contains(ConnectionOption.ConverterHighRFFilter))
                        {
                            DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterRFFilterSelect, _txPath.options.Contains(ConnectionOption.ConverterHighRFFilter) ? false : true);
                        }
                        else
                        {
                            if (_rxPath.options.Contains(ConnectionOption.ConverterLowRFFilter)
                                || _rxPath.options.Contains(ConnectionOption.ConverterHighRFFilter))
                            {
                                DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterRFFilterSelect, _rxPath.options.Contains(ConnectionOption.ConverterHighRFFilter) ? false : true);
                            }
                            else
                            {
                                DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterRFFilterSelect, true);
                            }
                        }

                        // Up-converter IF filter and RF gain come only from TX options. They
                        // default to false (low filter, attenuator), while high filter and
                        // amplifier write true.
                        if (_txPath.options.Contains(ConnectionOption.ConverterLowIFFilter)
                        || _txPath.options.Contains(ConnectionOption.ConverterHighIFFilter))
                        {
                            DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterIFFilterSelect, _txPath.options.Contains(ConnectionOption.ConverterHighIFFilter) ? true : false);
                        }
                        else
                        {
                            DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterIFFilterSelect, false);
                        }

                        if (_txPath.options.Contains(ConnectionOption.UpConverterRFGainAmplifier)
                        || _txPath.options.Contains(ConnectionOption.UpConverterRFGainAttenuator))
                        {
                            DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterRFGainSelect, _txPath.options.Contains(ConnectionOption.UpConverterRFGainAmplifier) ? true : false);
                        }
                        else
                        {
                            DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterRFGainSelect, false);
                        }

                        // RX settings
                        if (_rxPath.options.Contains(ConnectionOption.ConverterLowIFFilter)
                        || _rxPath.options.Contains(ConnectionOption.ConverterHighIFFilter))
                        {
                            EnableDCIFFilter_WORKAROUND(_rxPath.options.Contains(ConnectionOption.ConverterHighIFFilter) ? false : true);
                        }
                        else
                        {
                            EnableDCIFFilter_WORKAROUND(true);
                        }

                        // enable path
                        Parent.ChannelCardControl.SetBit(RegisterChannelCardControl.BitSW8Ctrl);
                    }
                }
            }
            else
            {
                Log(LogStatus.Exception, "RF paths not configured!");
                throw new InvalidProgramException("RF paths not configured!");
            }

            // Counts success when no attempt failed or a later attempt recovered. Loopback and
            // bypass routes run no check and are therefore counted too.
            if (ampUnderVoltage == false || (ampUnderVoltage && ampIssueResolved))
            {
                _metrics.SuccessfulPathEnables++;
            }
        }

        /// <summary>
        /// Changes the radio frequency (RF) path options that are to be used by the channel in both directions
        /// - on this channel and the diplex paired channel if appropriate.  The new options are limited by those
        /// previously selected at initialisation.
        /// </summary>
        /// <param name="tx">A flag that determines whether to apply the <paramref name="options" /> to TX (true) or RX (false) paths.</param>
        /// <param name="options">The options that control how the path is configured (may be empty or null for no options).</param>
        /// <exception cref="ArgumentException"> Thrown if the previously written RF path does not exist or
        /// the <paramref name="options" /> are not valid for the path.</exception>
        public void ChangeRFPathOptions(bool tx, params ConnectionOption[] options)
        {
            options = options ?? new ConnectionOption[0];   // null: no options
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.ChangeRFPathOptions({0}, {1})", tx, string.Join(",", options));
            // Works only while paths are enabled, and only writes register bits. The stored path
            // options are left alone, so a later EnableRFPaths applies the SetRFPath options
            // again. No board or power check is made here.
            if (this.RFPathsEnabled == true)
            {
                // basic option check
                foreach (ConnectionOption item in options)
                {
                    // Loopback and IFInOutTDD are refused because they cannot change while
                    // enabled. Any value not listed, BypassConverter included, is refused as
                    // unknown.
                    switch (item)
                    {
                        case ConnectionOption.Loopback:
                        case ConnectionOption.IFInOutTDD:
                            Log(LogStatus.Exception, "Path option cannot be changed dynamically");
                            throw new ArgumentException("Path option cannot be changed dynamically", "options");
                        case ConnectionOption.ConverterLowRFFilter:
                        case ConnectionOption.ConverterHighRFFilter:
                        case ConnectionOption.UpConverterRFGainAmplifier:
                        case ConnectionOption.UpConverterRFGainAttenuator:
                        case ConnectionOption.ConverterLowIFFilter:
                        case ConnectionOption.ConverterHighIFFilter:
                            break;
                        default:
                            Log(LogStatus.Exception, "Unknown path option");
                            throw new ArgumentOutOfRangeException("Unknown path option", "options");
                    }
                }

                // TX changes cover the IF filter (high true), RF filter (high false, low true) and
                // RF gain (amplifier true). Each pair is checked for conflict just before its own
                // write, so earlier groups are already written when a later conflict throws.
                if (tx == true)
                {
                    // IF filters
                    if ((options.Contains(ConnectionOption.ConverterLowIFFilter)
                    || options.Contains(ConnectionOption.ConverterHighIFFilter)))
                    {
                        if (options.Contains(ConnectionOption.ConverterLowIFFilter) && options.Contains(ConnectionOption.ConverterHighIFFilter))
                        {
                            Log(LogStatus.Exception, "{0} and {1} options are mutually exclusive!", ConnectionOption.ConverterLowIFFilter.ToString(), ConnectionOption.ConverterHighIFFilter.ToString());
                            throw new ArgumentException(string.Format("{0} and {1} options are mutually exclusive!", ConnectionOption.ConverterLowIFFilter.ToString(), ConnectionOption.ConverterHighIFFilter.ToString()), "options");
                        }

                        // Writes the same bit EnableRFPaths sets from TX options, with the same
                        // polarity.
                        DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterIFFilterSelect, options.Contains(ConnectionOption.ConverterHighIFFilter));
                    }

                    // RF filters
                    if ((options.Contains(ConnectionOption.ConverterLowRFFilter)
                    || options.Contains(ConnectionOption.ConverterHighRFFilter)))
                    {
                        if (options.Contains(ConnectionOption.ConverterLowRFFilter) && options.Contains(ConnectionOption.ConverterHighRFFilter))
                        {
                            Log(LogStatus.Exception, "{0} and {1} options are mutually exclusive!", ConnectionOption.ConverterLowRFFilter.ToString(), ConnectionOption.ConverterHighRFFilter.ToString());
                            throw new ArgumentException(string.Format("{0} and {1} options are mutually exclusive!", ConnectionOption.ConverterLowRFFilter.ToString(), ConnectionOption.ConverterHighRFFilter.ToString()), "options");
                        }

                        DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterRFFilterSelect, options.Contains(ConnectionOption.ConverterHighRFFilter) ? false : true);
                    }

                    // RF gain
                    if ((options.Contains(ConnectionOption.UpConverterRFGainAmplifier)
                    || options.Contains(ConnectionOption.UpConverterRFGainAttenuator)))
                    {
                        if (options.Contains(ConnectionOption.UpConverterRFGainAmplifier) && options.Contains(ConnectionOption.UpConverterRFGainAttenuator))
                        {
                            Log(LogStatus.Exception, "{0} and {1} options are mutually exclusive!", ConnectionOption.UpConverterRFGainAmplifier.ToString(), ConnectionOption.UpConverterRFGainAttenuator.ToString());
                            throw new ArgumentException(string.Format("{0} and {1} options are mutually exclusive!", ConnectionOption.UpConverterRFGainAmplifier.ToString(), ConnectionOption.UpConverterRFGainAttenuator.ToString()), "options");
                        }

                        DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterRFGainSelect, options.Contains(ConnectionOption.UpConverterRFGainAmplifier));
                    }
                }
                else
                {
                    // RX changes write the up-converter RF filter bit shared with TX and the
                    // down-converter IF filter. Gain options are refused afterwards, once those
                    // filter writes have already been made.
                    if ((options.Contains(ConnectionOption.ConverterLowRFFilter)
                    || options.Contains(ConnectionOption.ConverterHighRFFilter)))
                    {
                        if (options.Contains(ConnectionOption.ConverterLowRFFilter) && options.Contains(ConnectionOption.ConverterHighRFFilter))
                        {
                            Log(LogStatus.Exception, "{0} and {1} options are mutually exclusive!", ConnectionOption.ConverterLowRFFilter.ToString(), ConnectionOption.ConverterHighRFFilter.ToString());
                            throw new ArgumentException(string.Format("{0} and {1} options are mutually exclusive!", ConnectionOption.ConverterLowRFFilter.ToString(), ConnectionOption.ConverterHighRFFilter.ToString()), "options");
                        }

                        DUTIFControlRegister.UpdateBit(RegisterDUTIFControl.BitUpConverterRFFilterSelect, options.Contains(ConnectionOption.ConverterHighRFFilter) ? false : true);
                    }

                    if ((options.Contains(ConnectionOption.ConverterLowIFFilter)
                    || options.Contains(ConnectionOption.ConverterHighIFFilter)))
                    {
                        if (options.Contains(ConnectionOption.ConverterLowIFFilter) && options.Contains(ConnectionOption.ConverterHighIFFilter))
                        {
                            Log(LogStatus.Exception, "{0} and {1} options are mutually exclusive!", ConnectionOption.ConverterLowIFFilter.ToString(), ConnectionOption.ConverterHighIFFilter.ToString());
                            throw new ArgumentException(string.Format("{0} and {1} options are mutually exclusive!", ConnectionOption.ConverterLowIFFilter.ToString(), ConnectionOption.ConverterHighIFFilter.ToString()), "options");
                        }

                        // Same polarity rule as at enable: lowPass is true unless
                        // ConverterHighIFFilter is given.
                        EnableDCIFFilter_WORKAROUND(options.Contains(ConnectionOption.ConverterHighIFFilter) ? false : true);
                    }

                    if ((options.Contains(ConnectionOption.UpConverterRFGainAmplifier)
                    || options.Contains(ConnectionOption.UpConverterRFGainAttenuator)))
                    {
                        Log(LogStatus.Exception, "{0}/{1} options are only available on TX path!", ConnectionOption.UpConverterRFGainAmplifier.ToString(), ConnectionOption.UpConverterRFGainAttenuator.ToString());
                        throw new ArgumentException(string.Format("{0}/{1} options are only available on TX path!", ConnectionOption.UpConverterRFGainAmplifier.ToString(), ConnectionOption.UpConverterRFGainAttenuator.ToString()), "options");
                    }
                }
            }
            else
            {
                Log(LogStatus.Exception, "Can't change path options when RF paths not enabled!");
                throw new InvalidProgramException("Can't change path options when RF paths not enabled!");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.ChangeRFPathOptions()");
        }

        /// <summary>
        /// Disables the radio frequency (RF) paths previously enabled on this channel
        /// and the diplex paired channel if appropriate.
        /// </summary>
        protected override void DisableRFPaths()
        {
            // Clears the RRH option, the IF, loopback and RF amplifier supplies, and SW8. Switch
            // bits other than SW8 keep their enabled positions.
            this.Parent.SetRFOptionRRH(this.Id, false);

            Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP3V3UpconverterIFEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterIFEnable, RegisterChannelCardEnablePowerControl.BitDownconverterIFEnable, RegisterChannelCardEnablePowerControl.BitUpconverterIFEnable);
            Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP5V6LoopBackEnable);
            Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitAmp2CLOEnable, RegisterChannelCardEnablePowerControl.BitAmp3CLOEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterRFEnable, RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable);
            Parent.ChannelCardControl.ClearBit(RegisterChannelCardControl.BitSW8Ctrl);

            Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitAmp2CLOEnable, RegisterChannelCardEnablePowerControl.BitAmp3CLOEnable, RegisterChannelCardEnablePowerControl.BitP3V3DownconverterRFEnable, RegisterChannelCardEnablePowerControl.BitP3V3UpconverterRFEnable);

            Parent.PowerControlRegister.ClearBit(RegisterChannelCardEnablePowerControl.BitP5V6LoopBackEnable);

            // Loopback mode is cleared only when the TX path is in use and was configured with
            // Loopback.
            if (_txPath.notUsed == false)
            {
                if (this._txPath.options.Contains(ConnectionOption.Loopback))
                {
                    EnableLoopbackMode_WORKAROUND(false);
                }
            }
        }

        /// <summary>
        /// Disposes of the CIU driver resources.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Gets the frequency plan information associated with the radio frequency being
        /// asked for and the LO assignement within the product.
        /// This requires the
        /// LO to be defined effectively post-instantiation. The first RF port to call this
        /// method will be the one that defines the LO frequency for all channels. Whilst this is
        /// optimised in the code it means that all other DUT-IF channels must duplicate the frequency
        /// plan associated with this first RF port.
        /// Even though we could guarantee that there is a 1:1 ratio of LO-RF across all channels there
        /// may still be a need to add separated LO control so that the systems operate identically.
        /// </summary>
        /// <param name="requiredRfMHz">The required radio frequency (centre frequency) in MHz.</param>
        /// <param name="plan"> The frequency plan for the required RF path.</param>
        public void GetFrequencyPlanInformation(uint requiredRfMHz, out IFrequencyPlan plan)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.GetFrequencyPlanInformation({0})", requiredRfMHz);
            plan = null;

            // Delegates to the LO assigned to the parent card. plan stays null unless that call
            // sets it, and a missing LO throws CIUException.
            if (Parent.AssociatedLO != null)
            {
                Parent.AssociatedLO.GetFrequencyPlanInformation(requiredRfMHz, out plan);
            }
            else
            {
                Log(LogStatus.Exception, "There is no LO associated with this channel - must be set before frequency plans can be determined");
                throw new CIUException("There is no LO associated with this channel - must be set before frequency plans can be determined");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.GetFrequencyPlanInformation() : {0}", plan);
        }

        /// <summary>
        /// Configures DUT IF In/Out Duplex Trigger. This must be called prior to setting the RF path or
        /// powering up the channel.
        /// </summary>
        /// <param name="triggerLine">The routing (channel card) trigger number to which the DUT IF In/Out output is assigned.</param>
        public void ConfigureIFInOutDuplexTrigger(ChannelCardTrigger triggerLine)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.ConfigureIFInOutDuplexTrigger({0})", triggerLine);
            // Only triggers not above D are accepted. The value goes into the 2-bit field starting
            // at BitRouteSelectCtrlCardTrig0 of the card control register. No power or path state
            // is checked.
            if (triggerLine <= ChannelCardTrigger.D)
            {
                Parent.ChannelCardControl.InsertValue((byte)triggerLine, RegisterChannelCardControl.BitRouteSelectCtrlCardTrig0, 2);
            }
            else
            {
                Log(LogStatus.Exception, "Invalid channel card trigger ID");
                throw new ArgumentException("Invalid channel card trigger ID", "ccTrigger");
            }

            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.ConfigureIFInOutDuplexTrigger()");
        }
        #endregion

        #region Internal methods..............................................

        /// <summary>
        /// Compares this channel's stored routes with another channel's, one direction at a time,
        /// and returns false on any mismatch. A direction is compared only when both channels have
        /// it configured; then both must either use it with the same input and output connectors or
        /// both mark it unused. Options are not compared, and every mismatch is logged, not just
        /// the first.
        /// </summary>
        internal bool AreRFSettingsCompatible(CIUDUTIFChannel proposed)
        {
            bool settingsValid = true;

            if (this._txPath.configured && proposed._txPath.configured)
            {
                if (this._txPath.notUsed == false && proposed._txPath.notUsed == false)
                {
                    if (this._txPath.input != proposed._txPath.input)
                    {
                        Log(LogStatus.Error, "TX Path input connector mismatch {0} vs {1}", this._txPath.input, proposed._txPath.input);
                        settingsValid = false;
                    }

                    if (this._txPath.output != proposed._txPath.output)
                    {
                        Log(LogStatus.Error, "TX Path output connector mismatch {0} vs {1}", this._txPath.output, proposed._txPath.output);
                        settingsValid = false;
                    }
                }
                else
                {
                    // When at least one side leaves this direction unused, the two notUsed flags
                    // must match.
                    if (this._txPath.notUsed == proposed._txPath.notUsed)
                    {
                        Log(LogStatus.Info, "TX Path not used");
                    }
                    else
                    {
                        Log(LogStatus.Error, "TX Path not used status mismatch!");
                        settingsValid = false;
                    }
                }
            }


            if (this._rxPath.configured && proposed._rxPath.configured)
            {
                if (this._rxPath.notUsed == false && proposed._rxPath.notUsed == false)
                {
                    if (this._rxPath.input != proposed._rxPath.input)
                    {
                        Log(LogStatus.Error, "RX Path input connector mismatch {0} vs {1}", this._rxPath.input, proposed._rxPath.input);
                        settingsValid = false;
                    }

                    if (this._rxPath.output != proposed._rxPath.output)
                    {
                        Log(LogStatus.Error, "RX Path output connector mismatch {0} vs {1}", this._rxPath.output, proposed._rxPath.output);
                        settingsValid = false;
                    }
                }
                else
                {
                    if (this._rxPath.notUsed == proposed._rxPath.notUsed)
                    {
                        Log(LogStatus.Info, "RX Path not used");
                    }
                    else
                    {
                        Log(LogStatus.Error, "RX Path not used status mismatch!");
                        settingsValid = false;
                    }
                }
            }

            return settingsValid;
        }

        /// <summary>
        /// Sets the vatt controller channel selection.
        /// </summary>
        /// <param name="conv">The converter.</param>
        /// <param name="primary">if set to <c>true</c> [primary].</param>
        /// <exception cref="InvalidProgramException">Can't control VATT attenuation when not powered!</exception>
        public void SetVATTControllerAttenuationChannel(UpDownPowerGainControl conv, bool primary)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.SetVATTControllerAttenuationChannel({0}, {1})", conv, primary);
            // Requires power but not the board. Stores which AD5734 output later single-value
            // adjustments and queries use, and writes the control bit as the inverse of primary. A
            // converter with no entry, such as the IF attenuators, makes Single throw
            // InvalidOperationException.
            if (PowerApplied == true)
            {
                var vattControlInfo = _listRFVATTControlInfo.Single(x => x.Converter == conv);
                vattControlInfo.UsingPrimary = primary;
                DUTIFControlRegister.UpdateBit(vattControlInfo.ControlLine, vattControlInfo.UsingPrimary == false);
            }
            else
            {
                Log(LogStatus.Exception, "Can't control VATT attenuation when not powered!");
                throw new InvalidProgramException("Can't control VATT attenuation when not powered!");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.SetVATTControllerAttenuationChannel()");
        }

        /// <summary>
        /// Gets the vatt controller channel selection.
        /// </summary>
        /// <param name="conv">The converter.</param>
        /// <param name="primary">if set to <c>true</c> [primary].</param>
        /// <exception cref="InvalidProgramException">Can't control VATT attenuation when not powered!</exception>
        public void GetVATTControllerAttenuationChannel(UpDownPowerGainControl conv, out bool primary)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.GetVATTControllerAttenuationChannel({0})", conv);
            if (PowerApplied == true)
            {
                var vattControlInfo = _listRFVATTControlInfo.Single(x => x.Converter == conv);
                // Returns the stored selection, not a register read; power-up resets it to
                // primary.
                primary = vattControlInfo.UsingPrimary;
            }
            else
            {
                Log(LogStatus.Exception, "Can't control VATT attenuation when not powered!");
                throw new InvalidProgramException("Can't control VATT attenuation when not powered!");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.GetVATTControllerAttenuationChannel() : {0}", primary);
        }

        /// <summary>
        /// Toggles the vatt controller channels.
        /// </summary>
        /// <param name="channels">The channels - if none are specified or count = 0 all are used.</param>
        /// <exception cref="InvalidProgramException">Can't control VATT attenuation when not powered!</exception>
        public void ToggleVATTControllerAttenuationChannel(params UpDownPowerGainControl[] channels)
        {
            // No arguments or an empty array means all five attenuators, taken from the list in
            // constructor order.
            if (channels == null || channels.Count() == 0)
            {
                Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.ToggleVATTControllerAttenuationChannel()");
                List<UpDownPowerGainControl> listChannels = new List<UpDownPowerGainControl>();
                this._listRFVATTControlInfo.ForEach(x => listChannels.Add(x.Converter));
                channels = listChannels.ToArray();
            }
            else
            {
                Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.ToggleVATTControllerAttenuationChannel({0})", channels);
            }

            if (PowerApplied == true)
            {
                // Each listed converter flips once, so one named twice ends where it started. For
                // example, (VATT1DC, VATT1DC) writes its control bit twice and leaves the
                // selection unchanged.
                foreach (var channel in channels)
                {
                    var vattControlInfo = _listRFVATTControlInfo.Single(x => x.Converter == channel);
                    vattControlInfo.UsingPrimary = !vattControlInfo.UsingPrimary;
                    DUTIFControlRegister.UpdateBit(vattControlInfo.ControlLine, vattControlInfo.UsingPrimary == false);
                }
            }
            else
            {
                Log(LogStatus.Exception,"Can't control VATT attenuation when not powered!");
                throw new InvalidProgramException("Can't control VATT attenuation when not powered!");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.ToggleVATTControllerAttenuationChannel()");
        }

        /// <summary>
        /// Applies the up down converter power gain adjustment.
        /// </summary>
        /// <param name="conv">The converter to adjust.</param>
        /// <param name="primaryAdjustment">The primary adjustment value.</param>
        /// <param name="primaryQuantity">Indicates what the units of the primary attenution value are for the AD5734 path (default).</param>
        /// <param name="secondaryAdjustment">The secondary adjustment value.</param>
        /// <param name="secondaryQuantity">Indicates what the units of the secondary attenution value are for the AD5734 path (default).</param>
        /// <exception cref="ArgumentOutOfRangeException">adj
        /// or
        /// conv
        /// or
        /// Adjustment value for IF control out of range!</exception>
        public void ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl conv, double primaryAdjustment, AttenuationQuantity primaryQuantity, double secondaryAdjustment, AttenuationQuantity secondaryQuantity)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.ApplyUpDownConverterPowerGainAdjustment({0}, {1}, {2}, {3}, {4})", conv, primaryAdjustment, primaryQuantity, secondaryAdjustment, secondaryQuantity);
            if (this.IFDaughterBoardFitted)
            {
                if (this.PowerApplied == true)
                {
                    // Writes both outputs regardless of UsingPrimary, primary first. If the
                    // primary value is rejected, UpdateAD5734 resets that output and throws, so
                    // the secondary is not written. The IF attenuators have a single value and are
                    // refused.
                    switch (conv)
                    {
                        case UpDownPowerGainControl.VATT2UC:
                        case UpDownPowerGainControl.VATT3UC:
                        case UpDownPowerGainControl.VATT1DC:
                        case UpDownPowerGainControl.VATT2DC:
                        case UpDownPowerGainControl.VATT3DC:
                            var vattControlInfo = _listRFVATTControlInfo.Single(x => x.Converter == conv);
                            UpdateAD5734(vattControlInfo.DeviceSPIAddress, vattControlInfo.SlaveSPIAddress, vattControlInfo.Primary, primaryAdjustment, primaryQuantity);
                            UpdateAD5734(vattControlInfo.DeviceSPIAddress, vattControlInfo.SlaveSPIAddress, vattControlInfo.Secondary, secondaryAdjustment, secondaryQuantity);
                            break;
                        case UpDownPowerGainControl.IFVATT1UC:
                        case UpDownPowerGainControl.IFVATT4DC:
                            Log(LogStatus.Exception, "Invalid gain control selected!");
                            throw new ArgumentOutOfRangeException("conv", "Invalid gain control selected!");
                        default:
                            Log(LogStatus.Exception, "Invalid gain control selected!");
                            throw new ArgumentOutOfRangeException("conv", "Invalid gain control selected!");
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Power must be applied prior to adjusting power/gain");
                    throw new InvalidOperationException("Power must be applied prior to adjusting power/gain");
                }
            }
            else
            {
                Log(LogStatus.Exception, "Operation not supported when DUT IF daughter board not fitted.");
                throw new InvalidOperationException("Operation not supported when DUT IF daughter board not fitted.");
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.ApplyUpDownConverterPowerGainAdjustment()");
        }
        #endregion

        #region Public methods.................................................

        /// <summary>
        /// Gets the identified calibration data.
        /// </summary>
        /// <param name="calibration">The calibration.</param>
        /// <exception cref="NotSupportedException">Calibration data not available</exception>
        public void GetCalibrationData(out ICIUChannelCalibration calibration)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.GetCalibrationData()");
            calibration = null;

            // Returns the object built in the constructor, which exists only when calibration
            // storage was supplied there.
            if (this._calibrationInfo != null)
            {
                calibration = this._calibrationInfo;
            }
            else
            {
                Log(LogStatus.Exception, "Calibration data not available");
                throw new NotSupportedException("Calibration data not available");
            }

            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.GetCalibrationData()");
        }

        /// <summary>
        /// Sample the abus.
        /// </summary>
        /// <param name="measurement">The measurement.</param>
        /// <param name="duration">The duration.</param>
        /// <param name="period">The period.</param>
        /// <param name="adc">The adc.</param>
        public void SampleABUSADC(ABUSMeasurements measurement, TimeSpan duration, TimeSpan period, out short[] adc)
        {
            Log(LogStatus.ApiEnter, "ICIUDUTIFChannel.SampleABUSADC({0}, {1}, {2})", measurement, duration, period);

            // The sample count is duration divided by period, truncated: 1 s at 100 ms gives 10,
            // and 250 ms at 100 ms gives 2. A duration shorter than the period gives an empty
            // array. Each sample is followed by a full-period sleep, so the call lasts at least
            // the sample count times the period.
            int samples = (int)(duration.TotalMilliseconds / period.TotalMilliseconds);
            adc = new short[samples];
            for (int x = 0; x < samples; x++)
            {
                this.QueryABUSADCInternal(measurement, out adc[x]);
                System.Threading.Thread.Sleep(period);
            }
            Log(LogStatus.ApiExit, "ICIUDUTIFChannel.SampleABUSADC() : {0}", adc.ToString());
        }

        /// <summary>
        /// Returns channel metrics recorded for how this driver has been used.
        /// </summary>
        /// <param name="metrics">The metrics.</param>
        public void GetMetrics(out IDUTMetrics metrics)
        {
            // Hands out the live counters object, so the caller sees later increments without
            // calling again.
            metrics = _metrics;
        }

        /// <summary>
        /// Gets or sets a value indicating whether an exception is raised when the active bias AMP3 is under volted.
        /// The purpose is to check whether PA402-126 comes back.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [active bias under voltage exception]; otherwise, <c>false</c>.
        /// </value>
        public bool ActiveBiasUnderVoltException { get; set; }
        #endregion

        #region Private classes...............................................

        /// <summary>
        /// Plain counters behind IDUTMetrics. Power-ups without a board are not counted. The gap
        /// between a total and its successful count is the calls that threw, plus, for path
        /// enables, those that ended with a tolerated AMP3 under-voltage.
        /// </summary>
        private class DUTMetrics : IDUTMetrics
        {
            public DUTMetrics()
            {
            }

            public uint PowerUps
            {
                get;
                set;
            }

            public uint SuccessfulPowerUps
            {
                get;
                set;
            }

            public uint PathEnables
            {
                get;
                set;
            }

            public uint SuccessfulPathEnables
            {
                get;
                set;
            }

            public uint AMP3UnderVoltageIssues
            {
                get;
                set;
            }

            public uint AMP3UnderVoltageIssuesRecoveredAfterRetries
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Binds one attenuator to its two DAC outputs, its selection bit and its SPI address. Only
        /// UsingPrimary changes after construction; it starts true.
        /// </summary>
        private class RFVATTControl
        {
            public RFVATTControl(UpDownPowerGainControl converter, AD5734Channel primary, AD5734Channel secondary, byte controlLine, byte deviceSPIAddress, byte slaveSPIAddress)
            {
                Converter = converter;
                UsingPrimary = true;
                Primary = primary;
                Secondary = secondary;
                ControlLine = controlLine;
                DeviceSPIAddress = deviceSPIAddress;
                SlaveSPIAddress = slaveSPIAddress;
            }

            public UpDownPowerGainControl Converter { get; private set; }
            public Boolean UsingPrimary { get; set; }
            public AD5734Channel Primary { get; private set; }
            public AD5734Channel Secondary { get; private set; }
            public byte ControlLine { get; private set; }
            public byte DeviceSPIAddress { get; private set; }
            public byte SlaveSPIAddress { get; private set; }
        }

        /// <summary>
        /// configured means SetRFPath has set or covered this direction. notUsed means the
        /// direction is covered but carries no route, in which case input, output and options may
        /// be unset. options is null until it is assigned.
        /// </summary>
        private struct RFPath
        {
            public Boolean configured;
            public Boolean notUsed;
            public ConnectionOption[] options;
            public Connector input;
            public Connector output;
        }
        #endregion
    }
}
