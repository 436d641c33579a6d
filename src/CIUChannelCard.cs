/*
 * Drives one channel card over a VISA client. The constructor opens the interface and checks the
 * IDN reply, then builds the memory-mapped register wrappers and I2C sensors and writes fixed
 * switch and supply defaults. It then starts a periodic monitor thread, mounts the SPI flash file
 * system and finally creates two RRH and two DUT-IF channels. The monitor thread polls clock lock,
 * link retries, hot-swap alerts with power readings and the LO detector against optional
 * thresholds, raising events on change. Channel objects call back into the internal power, relay
 * and compatibility helpers, which inspect Channels to decide when shared supplies switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Domain = Keysight.InstrumentServices.Common.Domain;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Owns the VISA client for one card and everything built on it. Channels stays null until the
    /// last step of construction, and the monitor thread may already be running by then, so every
    /// helper that reads it either checks for null or sits inside a catch. The LO threshold and
    /// alarm fields are written by API calls on the caller's thread and read by ServiceRoutine on
    /// the monitor thread. Dispose stops the monitor thread before it releases the sensors and the
    /// client.
    /// </summary>
    internal sealed class CIUChannelCard : LoggerClient, ICIUChannelCard, ICIUChannelCardEvents, IDisposable
    {
        double _loMonitorLowerThreshold;                                         // Indicates lower LO threshold where user notifications are issued - NaN not active
        double _loMonitorUpperThreshold;                                         // Indicates upper LO threshold where user notifications are issued - NaN not active
        bool _loLowerThresholdAlarmed;                                           // Indicates that lower alert user event has been logged (avoid repeated alerts)
        bool _loAlertManualReset;                                                // Indicates that alerts should only be reset manually
        bool _loUpperThresholdAlarmed;                                           // Indicates that upper alert user event has been logged (avoid repeated alerts)

        /// <summary>
        /// Calls ServiceRoutine every HWPollFrequency milliseconds once started. It is started only
        /// when the constructor's pollFrequency is non-zero, so ClockStatusChanged, hot-swap
        /// notification and LO threshold alerts all depend on it.
        /// </summary>
        private Helpers.PeriodicServiceThread _serviceThread;

        /// <summary>
        /// The I2C devices are created only after the interface opens, so they stay null if
        /// construction fails before that point. Dispose nulls each one after disposing it. The two
        /// hot-swap sensors sit at separate base-address offsets: A serves RRH_1 and B serves RRH_2
        /// throughout this class.
        /// </summary>
        private AD7747 _tempSensor;
        private TPS2483 _hotSwapA;
        private TPS2483 _hotSwapB;

        private RegisterChannelCardStatus _registerChannelCardStatus;
        private RegisterVersion _registerVersion;
        private RegisterHWVersion _registerHWVersion;
        private RegisterChannelCardHotSwapAndHeadModem _registerChannelCardHotSwapAndHeadModem;
        private RegisterChannelCardEnablePowerControl _registerChannelCardEnablePowerControl;

        /// <summary>
        /// The constructor builds these as a chain: the SPI bridge feeds the N25Q256A driver, which
        /// backs the flash file system, which backs calibration storage. A later link is left null
        /// when the one before it failed. Calibration storage is still created in that case and
        /// reports its state through IsFFSValid.
        /// </summary>
        private XilinxFlashSPI _xilinxSPI;
        private FlashFileSystem _flashFileSystem;
        private FlashN25Q256A _flashDevice;
        private CIUCalibrationStorage _calibrationStorage;

        /// <summary>
        /// The control register is exposed to other classes in the assembly and is assigned once in
        /// the constructor. It holds the RF relays, the LO attenuation fields, trigger routing and
        /// the status LEDs; its bit map is RegisterChannelCardControl.
        /// </summary>
        internal RegisterChannelCardControl ChannelCardControl
        {
            get;
            private set;
        }

        /// <summary>
        /// The per-channel head and DUT-IF control registers are created and defined on the VISA
        /// client in the constructor. All four are set to fixed values before the channels are
        /// built.
        /// </summary>
        internal RegisterHeadControlChannelA HeadControlChannelARegister
        {
            get;
            private set;
        }

        internal RegisterHeadControlChannelB HeadControlChannelBRegister
        {
            get;
            private set;
        }

        internal RegisterDUTIFControlMostlyChannelA DUTIFControlMostlyChannelARegister
        {
            get;
            private set;
        }

        internal RegisterDUTIFControlMostlyChannelB DUTIFControlMostlyChannelBRegister
        {
            get;
            private set;
        }

        /// <summary>
        /// Read-only status word at ChannelCardOffset + 0x10000. QueryStatus reads the two-bit
        /// board identifier starting at bit 0, plus single bits for clock lock and module presence.
        /// </summary>
        private class RegisterChannelCardStatus : CIUVisaClient.Register
        {
            public RegisterChannelCardStatus(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + 0x10000, CIUVisaClient.RegisterAccessType.Input, "Channel Card Control/Status", false, client)
            {
            }

            // Identifier applied to the board
            public static byte BitsBoardId
            {
                get
                {
                    return 0;   // Bits 1:0
                }
            }

            // Clock synthesiser locked
            public static byte BitClkLocked
            {
                get
                {
                    return 2;
                }
            }

            // Head module is fitted
            public static byte BitModPresent
            {
                get
                {
                    return 3;
                }
            }
        }

        /// <summary>
        /// FPGA version word at ChannelCardOffset + 0x3000. The constructor tests its top byte for
        /// the fallback image and keeps the low 24 bits as FpgaVersion.
        /// </summary>
        private class RegisterVersion : CIUVisaClient.Register
        {
            public RegisterVersion(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + 0x3000, CIUVisaClient.RegisterAccessType.Input, "FPGA image/version register", false, client)
            {
            }

            // Identifier applied to the board
            public static byte BitsBoardId
            {
                get
                {
                    return 0;   // Bits 1:0
                }
            }

            // Clock synthesiser locked
            public static byte BitClkLocked
            {
                get
                {
                    return 2;
                }
            }

            // Head module is fitted
            public static byte BitModPresent
            {
                get
                {
                    return 3;
                }
            }
        }

        /// <summary>
        /// The constructor extracts 16 bits starting at BitsVersion and 16 bits starting at
        /// BitsHardwareId, then casts each to byte. As a result only bits 7:0 reach HwVersion and
        /// only bits 23:16 reach HwRevision.
        /// </summary>
        private class RegisterHWVersion : CIUVisaClient.Register
        {
            public RegisterHWVersion(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + 0x3008, CIUVisaClient.RegisterAccessType.Input, "Hardware version register", false, client)
            {
            }

            public static byte BitsVersion
            {
                get
                {
                    return 0;   // Bits 7:0
                }
            }

            public static byte BitsHardwareId
            {
                get
                {
                    return 16;  // Bits 23:16
                }
            }
        }

        /// <summary>
        /// Input register that combines the per-channel hot-swap alert, power-good and transceiver
        /// GPIO lines. The alert bits read low when active. QueryModemGPIOStatus packs the
        /// GPIO0/GPIO2 pairs into two-bit values.
        /// </summary>
        private class RegisterChannelCardHotSwapAndHeadModem : CIUVisaClient.Register
        {
            public RegisterChannelCardHotSwapAndHeadModem(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + 0x10004, CIUVisaClient.RegisterAccessType.Input, "Hot swap controller and head modem status", false, client)
            {
            }

            public static byte BitAlertHotSwapChannelA  // TPS2483 sensor A
            {
                get
                {
                    return 0;
                }
            }

            public static byte BitPowerGoodChannelA
            {
                get
                {
                    return 1;
                }
            }

            public static byte BitAlertHotSwapChannelB  // TPS2483 sensor B
            {
                get
                {
                    return 2;
                }
            }

            public static byte BitPowerGoodChannelB
            {
                get
                {
                    return 3;
                }
            }

            public static byte BitTrxGPIO0ChannelA
            {
                get
                {
                    return 4;
                }
            }

            public static byte BitTrxGPIO2ChannelA
            {
                get
                {
                    return 5;
                }
            }

            public static byte BitTrxGPIO0ChannelB
            {
                get
                {
                    return 6;
                }
            }

            public static byte BitTrxGPIO2ChannelB
            {
                get
                {
                    return 7;
                }
            }
        }

        /// <summary>
        /// Read/write control register at ChannelCardOffset + 0x10008. Besides the single-bit
        /// relays it holds two four-bit attenuation fields at bits 9-12 and 13-16, with the widths
        /// used by ApplyLOAttenuation. It also holds one half-step bit shared by both attenuators,
        /// trigger routing bits, and two LEDs at bits 30 and 31.
        /// </summary>
        public class RegisterChannelCardControl : CIUVisaClient.Register
        {
            public RegisterChannelCardControl(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + 0x10008, CIUVisaClient.RegisterAccessType.InOut, "Channel Card Control", true, client)
            {
            }

            public static byte BitSW9ACtrl
            {
                get
                {
                    return 0;
                }
            }

            public static byte BitSW9BCtrl
            {
                get
                {
                    return 1;
                }
            }

            public static byte BitSW8Ctrl
            {
                get
                {
                    return 2;
                }
            }

            public static byte BitSW3CtrlFPGA
            {
                get
                {
                    return 3;
                }
            }

            public static byte BitSW4CtrlFPGA
            {
                get
                {
                    return 4;
                }
            }

            public static byte BitSW6CtrlFPGAFixed
            {
                get
                {
                    return 5;
                }
            }

            public static byte BitSW1And5CtrlFPGA
            {
                get
                {
                    return 6;
                }
            }

            public static byte BitSW2And7CtrlFPGA
            {
                get
                {
                    return 7;
                }
            }

            /// <summary>
            /// Only one bit serves both attenuators: it is written set for whole-number values and
            /// clear for .5 values. This is why ApplyLOAttenuation requires the two fractional
            /// parts to match.
            /// </summary>
            public static byte BitAtt1And2P0
            {
                get
                {
                    return 8;
                }
            }

            /// <summary>
            /// First bit of a four-bit field holding the inverted integer part of LO attenuation 1.
            /// BitsAtt2 starts at bit 13, so the two fields sit side by side without overlap.
            /// </summary>
            public static byte BitsAtt1
            {
                get
                {
                    return 9;
                }
            }

            public static byte BitsAtt2
            {
                get
                {
                    return 13;
                }
            }

            public static byte BitRouteCtrlCardTrigToCustIFSwitch
            {
                get
                {
                    return 17;
                }
            }

            public static byte BitRouteSelectCtrlCardTrig0
            {
                get
                {
                    return 18;
                }
            }

            public static byte BitRouteSelectCtrlCardTrig1
            {
                get
                {
                    return 19;
                }
            }

            public static byte BitStatusLED0
            {
                get
                {
                    return 30;
                }
            }

            public static byte BitStatusLED1
            {
                get
                {
                    return 31;
                }
            }
        }

        /// <summary>
        /// Read/write supply-enable register. The constructor enables the LO supply and both switch
        /// supplies. CommonChannelChannelsPowerUp and CheckAllChannelsPowerDownState toggle the
        /// modem bit for RRH use and the four IF rails at bits 12-15 for DUT-IF use.
        /// </summary>
        public class RegisterChannelCardEnablePowerControl : CIUVisaClient.Register
        {
            public RegisterChannelCardEnablePowerControl(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + 0x1000C, CIUVisaClient.RegisterAccessType.InOut, "Channel Card Power Enable Control", true, client)
            {
            }

            public static byte BitModemPowerEnable
            {
                get
                {
                    return 0;
                }
            }

            public static byte BitLOPowerEnable
            {
                get
                {
                    return 1;
                }
            }

            public static byte BitSWAPowerEnable
            {
                get
                {
                    return 2;
                }
            }

            public static byte BitSWBPowerEnable
            {
                get
                {
                    return 3;
                }
            }

            public static byte BitLOEnable
            {
                get
                {
                    return 4;
                }
            }

            public static byte BitP5V6LoopBackEnable
            {
                get
                {
                    return 5;
                }
            }

            public static byte BitP3V3UpconverterIFEnable
            {
                get
                {
                    return 6;
                }
            }

            public static byte BitUpconverterIFEnable
            {
                get
                {
                    return 7;
                }
            }

            public static byte BitP3V3UpconverterRFEnable
            {
                get
                {
                    return 8;
                }
            }

            public static byte BitDownconverterIFEnable
            {
                get
                {
                    return 9;
                }
            }

            public static byte BitP3V3DownconverterRFEnable
            {
                get
                {
                    return 10;
                }
            }

            public static byte BitP3V3DownconverterIFEnable
            {
                get
                {
                    return 11;
                }
            }

            public static byte BitP6V0Enable
            {
                get
                {
                    return 12;
                }
            }

            public static byte BitP5V0Enable
            {
                get
                {
                    return 13;
                }
            }

            public static byte BitN4V0Enable
            {
                get
                {
                    return 14;
                }
            }

            public static byte BitP3V3Enable
            {
                get
                {
                    return 15;
                }
            }

            public static byte BitAmp2CLOEnable
            {
                get
                {
                    return 16;
                }
            }

            public static byte BitAmp3CLOEnable
            {
                get
                {
                    return 17;
                }
            }
        }

        /// <summary>
        /// Shared bit map for the two head control registers. The subclasses differ only in offset
        /// (0x10010 for A, 0x10014 for B) and name, both added to ChannelCardOffset.
        /// </summary>
        internal abstract class RegisterHeadControl : CIUVisaClient.Register
        {
            public RegisterHeadControl(uint baseAddr, uint offset, string name, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + offset, CIUVisaClient.RegisterAccessType.InOut, name, true, client)
            {
            }

            public static byte BitsEnableHeadPower  // Fixed head control
            {
                get
                {
                    return 0;  // Bits 4:0
                }
            }

            public static byte BitTrxResetLow
            {
                get
                {
                    return 1;   // Bit 1
                }
            }

            public static byte BitHeadControlRFEnable
            {
                get
                {
                    return 4;
                }
            }

            public static byte BitTriggerFrequencyControlF1
            {
                get
                {
                    return 6;
                }
            }

            public static byte BitTriggerFrequencyControlF2
            {
                get
                {
                    return 7;
                }
            }

            // Trigger amplitude adjust section

            public static byte BitTriggerAmplitureEnableRouteControlCardToHead
            {
                get
                {
                    return 16;
                }
            }

            public static byte BitTriggerAmplitureEnableRouteSeleteControlCardTrigger
            {
                get
                {
                    return 17;
                }
            }

            public static byte BitTriggerAmplitudeRouteControlCardTriggerToHead
            {
                get
                {
                    return 18;
                }
            }

            public static byte BitTriggerAmplitudeRouteSelectControlCardTrigger
            {
                get
                {
                    return 19;
                }
            }

            public static byte BitTriggerAmplitudeEnableFixed
            {
                get
                {
                    return 20;
                }
            }

            public static byte BitTriggerAmplitudeControlFixed
            {
                get
                {
                    return 21;
                }
            }
        }

        internal class RegisterHeadControlChannelA : RegisterHeadControl
        {
            public RegisterHeadControlChannelA(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, 0x10010, "HEAD A CONTROL", client)
            {
            }
        }

        internal class RegisterHeadControlChannelB : RegisterHeadControl
        {
            public RegisterHeadControlChannelB(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, 0x10014, "HEAD B CONTROL", client)
            {
            }
        }

        /// <summary>
        /// Shared bit map for the two DUT-IF control registers at offsets 0x10018 (A) and 0x1001C
        /// (B). The constructor clears A but sets only the loopback bit, bit 15, on B.
        /// </summary>
        internal abstract class RegisterDUTIFControl : CIUVisaClient.Register
        {
            public RegisterDUTIFControl(uint baseAddr, uint offset, string name, CIUVisaClient client)
                : base(baseAddr, CIUChannelCard.ChannelCardOffset + offset, CIUVisaClient.RegisterAccessType.InOut, name, true, client)
            {
            }

            public static byte BitUpConverterIFFilterSelect
            {
                get
                {
                    return 0;
                }
            }

            public static byte BitUpConverterRFFilterSelect
            {
                get
                {
                    return 1;
                }
            }

            public static byte BitUpConverterRFGainSelect
            {
                get
                {
                    return 2;
                }
            }

            public static byte BitDownConverterIFFilterSelect_INCONSISTENT
            {
                get
                {
                    return 3;
                }
            }

            public static byte BitUpConverterABUSEnable
            {
                get
                {
                    return 4;
                }
            }

            public static byte BitDownConverterABUSEnable
            {
                get
                {
                    return 5;
                }
            }

            public static byte BitFPGAABUSMux0
            {
                get
                {
                    return 6;
                }
            }

            public static byte BitFPGAABUSMux1
            {
                get
                {
                    return 7;
                }
            }

            public static byte BitFPGAABUSMux2
            {
                get
                {
                    return 8;
                }
            }

            public static byte BitFPGAABUSMux3
            {
                get
                {
                    return 9;
                }
            }

            public static byte BitVATT2UCMode
            {
                get
                {
                    return 10;
                }
            }

            public static byte BitVATT3UCMode
            {
                get
                {
                    return 11;
                }
            }

            public static byte BitVATT2DCMode
            {
                get
                {
                    return 12;
                }
            }

            public static byte BitVATT3DCMode
            {
                get
                {
                    return 13;
                }
            }

            public static byte BitVATT1DCMode
            {
                get
                {
                    return 14;
                }
            }

            public static byte BitLoopbackControl_INCONSISTENT
            {
                get
                {
                    return 15;
                }
            }

            public static byte BitCustomerIFPowerEnable
            {
                get
                {
                    return 16;
                }
            }
        }

        internal class RegisterDUTIFControlMostlyChannelA : RegisterDUTIFControl
        {
            public RegisterDUTIFControlMostlyChannelA(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, 0x10018, "DUT-IF A CONTROL", client)
            {
            }
        }

        internal class RegisterDUTIFControlMostlyChannelB : RegisterDUTIFControl
        {
            public RegisterDUTIFControlMostlyChannelB(uint baseAddr, CIUVisaClient client)
                : base(baseAddr, 0x1001C, "DUT-IF B CONTROL", client)
            {
            }
        }

        /// <summary>
        /// Every register constructor adds this value to its own offset, so all registers in this
        /// class share one base shift. The flash SPI bridge adds the same value to the client base
        /// address directly.
        /// </summary>
        internal static uint ChannelCardOffset
        {
            get
            {
                return 0x08000000;
            }
        }

        internal CIUManagement Parent
        {
            get;
            set;
        }

        private CIUVisaClient ChannelCardInstance
        {
            get;
            set;
        }

        /// <summary>
        /// Service interval handed to the monitor thread. A value of zero leaves the thread
        /// unstarted.
        /// </summary>
        private uint HWPollFrequency
        {
            get;
            set;
        }

        // Returns a collection of indentifer/I2C metric pairings (component is distinguishd by the supplied identifier)
        internal Dictionary<string, XilinxI2C.I2CTransferMetrics> QueryI2CMetrics(bool readMetrics)
        {
            // Keys are fixed names for the three sensors, and readMetrics selects either the
            // read-side or the write-side counters from each sensor. Every call also logs the
            // public fields of each metrics object, so the returned dictionary and the log carry
            // the same values.
            Dictionary<string, XilinxI2C.I2CTransferMetrics> metrics = new Dictionary<string, XilinxI2C.I2CTransferMetrics>();

            if (readMetrics)
            {
                metrics.Add("AD7747", _tempSensor.ReadMetrics);
                metrics.Add("TPS2483_A", _hotSwapA.ReadMetrics);
                metrics.Add("TPS2483_B", _hotSwapB.ReadMetrics);
            }
            else
            {
                metrics.Add("AD7747", _tempSensor.WriteMetrics);
                metrics.Add("TPS2483_A", _hotSwapA.WriteMetrics);
                metrics.Add("TPS2483_B", _hotSwapB.WriteMetrics);
            }

            // Dump metrics to log

            foreach (var stats in metrics)
            {
                // Reflection walks public fields only, so any properties on the metrics type do
                // not appear in the log.
                foreach (var field in stats.Value.GetType().GetFields())
                {
                    // The placeholder is escaped in the interpolated string, so the read or write
                    // argument fills it.
                    Log(LogStatus.Info, $"I2C register {{0}} metrics {stats.Key}: {field.Name} - {field.GetValue(stats.Value)}", readMetrics ? "read" : "write");
                }
            }

            return metrics;     // key.value pairs
        }

        /// <summary>
        /// The board id is the two-bit field at bit 0, giving 0-3. ifMod is the inverse of bit 3,
        /// so a 0 in that bit is reported as the module being fitted; the constructor's "fitted"
        /// log and IFModulePresent both use it that way. The initial zero assignments are
        /// overwritten by the reads that follow.
        /// </summary>
        private void QueryStatus(out byte boardId, out bool clockStatus, out bool ifMod)
        {
            boardId = 0;
            clockStatus = false;
            ifMod = false;

            boardId = (byte)_registerChannelCardStatus.QueryBitValue(RegisterChannelCardStatus.BitsBoardId, 2);
            clockStatus = _registerChannelCardStatus.QueryBit(RegisterChannelCardStatus.BitClkLocked);
            ifMod = !_registerChannelCardStatus.QueryBit(RegisterChannelCardStatus.BitModPresent);
        }

        /// <summary>
        /// One QueryBits call fetches all four lines, and the results are indexed by bit number.
        /// The hot-swap flags are inverted so that true means the alert pin is low; the power-good
        /// flags pass through unchanged. Example: raw bits 0-3 = 0,1,1,1 give rrhAHotSwap true,
        /// rrhAPowerGood true, rrhBHotSwap false and rrhBPowerGood true.
        /// </summary>
        internal void QueryHotSwapAndModemStatus(out bool rrhAHotSwap, out bool rrhBHotSwap, out bool rrhAPowerGood, out bool rrhBPowerGood)
        {
            rrhAHotSwap = false;
            rrhBHotSwap = false;
            rrhAPowerGood = false;
            rrhBPowerGood = false;

            var bits = _registerChannelCardHotSwapAndHeadModem.QueryBits(
                new byte[]
                {
                    RegisterChannelCardHotSwapAndHeadModem.BitAlertHotSwapChannelA,
                    RegisterChannelCardHotSwapAndHeadModem.BitAlertHotSwapChannelB,
                    RegisterChannelCardHotSwapAndHeadModem.BitPowerGoodChannelA,
                    RegisterChannelCardHotSwapAndHeadModem.BitPowerGoodChannelB
                });

            // Alert bits are active low (low is hotswap configured)

            rrhAHotSwap = !bits[RegisterChannelCardHotSwapAndHeadModem.BitAlertHotSwapChannelA];
            rrhBHotSwap = !bits[RegisterChannelCardHotSwapAndHeadModem.BitAlertHotSwapChannelB];

            // Power good bits are high when power level is OK!

            rrhAPowerGood = bits[RegisterChannelCardHotSwapAndHeadModem.BitPowerGoodChannelA];
            rrhBPowerGood = bits[RegisterChannelCardHotSwapAndHeadModem.BitPowerGoodChannelB];
        }

        /// <summary>
        /// Each channel's GPIO0 goes into bit 0 of its byte and GPIO2 into bit 1, so each value
        /// runs 0-3. Example: channel A with GPIO0 high and GPIO2 low gives chA = 1; with both high
        /// it gives 3.
        /// </summary>
        internal void QueryModemGPIOStatus(out byte chA, out byte chB)
        {
            chA = 0;
            chB = 0;

            var bits = _registerChannelCardHotSwapAndHeadModem.QueryBits(
                new byte[]
                {
                    RegisterChannelCardHotSwapAndHeadModem.BitTrxGPIO0ChannelA,
                    RegisterChannelCardHotSwapAndHeadModem.BitTrxGPIO2ChannelA,
                    RegisterChannelCardHotSwapAndHeadModem.BitTrxGPIO0ChannelB,
                    RegisterChannelCardHotSwapAndHeadModem.BitTrxGPIO2ChannelB
                });

            Helpers.ApplyBitValue(ref chA, 0, bits[RegisterChannelCardHotSwapAndHeadModem.BitTrxGPIO0ChannelA]);
            Helpers.ApplyBitValue(ref chA, 1, bits[RegisterChannelCardHotSwapAndHeadModem.BitTrxGPIO2ChannelA]);
            Helpers.ApplyBitValue(ref chB, 0, bits[RegisterChannelCardHotSwapAndHeadModem.BitTrxGPIO0ChannelB]);
            Helpers.ApplyBitValue(ref chB, 1, bits[RegisterChannelCardHotSwapAndHeadModem.BitTrxGPIO2ChannelB]);
        }

        /// <summary>
        /// The longest wait EnableHotswapAlerts passes to WaitForSupplyThresholdToBeReached before
        /// arming a sensor.
        /// </summary>
        private uint HotswapThresholdTimeoutMilliseconds
        {
            get
            {
                return 5000;
            }
        }

        /// <summary>
        /// Returns true only when the channel's sensor has initialised and also has monitoring on.
        /// Any channel other than RRH_1 or RRH_2 throws InvalidProgramException instead of
        /// returning false.
        /// </summary>
        internal bool HotswapMonitoringEnabled(Domain.Channel id)
        {
            bool monState = false;

            if (id == Domain.Channel.RRH_1)
            {
                monState = _hotSwapA.Initialised && _hotSwapA.MonitoringEnabled;
            }
            else if (Domain.Channel.RRH_2 == id)
            {
                monState = _hotSwapB.Initialised && _hotSwapB.MonitoringEnabled;
            }
            else
            {
                throw new InvalidProgramException("Unexpected channel identifier!");
            }

            return monState;
        }

        /// <summary>
        /// Enabling first waits, up to HotswapThresholdTimeoutMilliseconds, for the supply
        /// threshold. If that is not reached, monitoring stays off and only an error is logged, so
        /// alerts are armed only once the device draws the required minimum. Disabling skips the
        /// wait. An uninitialised sensor only logs an error, and an unknown channel throws.
        /// </summary>
        internal void EnableHotswapAlerts(Domain.Channel id, bool enable)
        {
            if (id == Domain.Channel.RRH_1)
            {
                if (_hotSwapA.Initialised)
                {
                    if (enable)
                    {
                        // Check power level consumption

                        if (_hotSwapA.WaitForSupplyThresholdToBeReached(HotswapThresholdTimeoutMilliseconds))
                        {
                            _hotSwapA.EnableMonitoring(enable);
                        }
                        else
                        {
                            Log(LogStatus.Error, "Device consumption did not reach required minimum to enable hot-swap alerts");
                        }
                    }
                    else
                    {
                        _hotSwapA.EnableMonitoring(enable);
                    }
                }
                else
                {
                    Log(LogStatus.Error, "Hotswap sensor A not initialised - monitoring not possible");
                }
            }
            else if (Domain.Channel.RRH_2 == id)
            {
                if (_hotSwapB.Initialised)
                {
                    if (enable)
                    {
                        // Check power level consumption

                        if (_hotSwapB.WaitForSupplyThresholdToBeReached(HotswapThresholdTimeoutMilliseconds))
                        {
                            _hotSwapB.EnableMonitoring(enable);
                        }
                        else
                        {
                            Log(LogStatus.Error, "Device consumption did not reach required minimum to enable hot-swap alerts");
                        }
                    }
                    else
                    {
                        _hotSwapB.EnableMonitoring(enable);
                    }
                }
                else
                {
                    Log(LogStatus.Error, "Hotswap sensor B not initialised - monitoring not possible");
                }
            }
            else
            {
                throw new InvalidProgramException("Unexpected channel identifier!");
            }
        }

        /// <summary>
        /// Returns false, with all three outputs at 0.0, when the sensor is not initialised. The
        /// three readings are taken one after another through separate calls.
        /// </summary>
        internal bool QueryHotswapSensor(Domain.Channel id, out double bus, out double shunt, out double current)
        {
            bool state = false;

            bus = 0.0;
            shunt = 0.0;
            current = 0.0;

            if (id == Domain.Channel.RRH_1)
            {
                if (_hotSwapA.Initialised)
                {
                    _hotSwapA.ReadBusVoltage(out bus);
                    _hotSwapA.ReadShuntVoltage(out shunt);
                    _hotSwapA.ReadShuntCurrent(out current);
                    state = true;
                }
                else
                {
                    Log(LogStatus.Error, "Hotswap sensor A not initialised - data not available for query");
                }
            }
            else if (Domain.Channel.RRH_2 == id)
            {
                if (_hotSwapB.Initialised)
                {
                    _hotSwapB.ReadBusVoltage(out bus);
                    _hotSwapB.ReadShuntVoltage(out shunt);
                    _hotSwapB.ReadShuntCurrent(out current);
                    state = true;
                }
                else
                {
                    Log(LogStatus.Error, "Hotswap sensor B not initialised - data not available for query");
                }
            }
            else
            {
                throw new InvalidProgramException("Unexpected channel identifier!");
            }

            return state;
        }

        /// <summary>
        /// Acts only on a started thread, and only when the request changes its state. Repeated
        /// suspend or resume calls do nothing, which lets the catch blocks in UpdateFPGA and
        /// ValidateFPGAImage call resume unconditionally.
        /// </summary>
        internal void SuspendMonitorThread(bool suspend, string reason)
        {
            if (_serviceThread.Started)
            {
                if (suspend && !_serviceThread.Suspended)
                {
                    _serviceThread.Suspend(2000, reason);
                }
                else if (!suspend && _serviceThread.Suspended)
                {
                    _serviceThread.Resume();
                }
            }
        }

        /// <summary>
        /// This runs periodically on the service thread. Each section has its own exception
        /// handling, so a failure in one check does not stop the clock, hot-swap, LO and metrics
        /// checks that follow.
        /// </summary>
        private void ServiceRoutine(object arg)
        {
            // Query ClockStatus as it will not change without user action (unlike bus voltage monitoring status)

            try
            {
                // Only the clock result is used here; the board id and module flag are read and
                // discarded. ClockStatus was seeded by the constructor, so the first poll raises
                // ClockStatusChanged only if the lock state has changed since construction.
                QueryStatus(out byte boardId, out bool clockStatus, out bool ifMod);

                if (ClockStatus != clockStatus)
                {
                    ClockStatus = clockStatus;
                    OnClockStatusChanged(this, null);
                }
            }
            catch (CIUException ceq)
            {
                Log(LogStatus.Exception, "Exception polling device status {0}", ceq);
            }
            catch (VisaException vex)
            {
                Log(LogStatus.Exception, "VISA Exception polling device status {0}", vex);
            }
        
            // Check retries

            try
            {
                // A failed retries query throws CIUException, which is logged here so that the
                // hot-swap, LO and metrics sections still run.
                QueryCommsRetries();
            }
            catch (CIUException ceq)
            {
                Log(LogStatus.Exception, "Exception polling comms retries {0}", ceq);
            }
            catch (VisaException vex)
            {
                Log(LogStatus.Exception, "VISA Exception polling comms retries {0}", vex);
            }

            // Check hot-swap status (logic is active low)

            try
            {
                // The readings start at zero and stay zero for a head with no power applied. In
                // that case OnHotSwap receives zeros for that channel.
                double rrh_a_bus = 0.0, rrh_a_vsh = 0.0, rrh_a_current = 0.0;
                double rrh_b_bus = 0.0, rrh_b_vsh = 0.0, rrh_b_current = 0.0;

                QueryHotSwapAndModemStatus(out bool hotSwapA, out bool hotSwapB, out bool rrhAPower, out bool rrhBPower);

                // Read power information if enabled (if alert got thrown it's ACTUALLY disabled...)

                try
                {
                    // Single throws if Channels is null or does not contain exactly one RRH
                    // channel with this id. The bare catch below turns that into a skipped
                    // reading.
                    var chRrhA = (CIURRHChannel)Channels.Single(x => x.Id == Domain.Channel.RRH_1 && x.Type == ChannelInterfaceType.RemoteRadioHead);

                    if (chRrhA.PowerApplied)
                    {
                        _hotSwapA.ReadBusVoltage(out rrh_a_bus);
                        _hotSwapA.ReadShuntVoltage(out rrh_a_vsh);
                        _hotSwapA.ReadShuntCurrent(out rrh_a_current);
                        Log(LogStatus.Info, "CHA: Bus voltage {0} Volts, shunt voltage {1} Volts, shunt current {2} Amps", rrh_a_bus, rrh_a_vsh, rrh_a_current);

                        chRrhA.OnPowerInformation(rrh_a_bus, rrh_a_vsh, rrh_a_current);
                    }
                }
                catch
                {
                    // Ignore errors - probably not initialised...
                }

                // Test the states reports via the bus and raise unsolicited event?

                // Until the constructor has made the channels, a change waits for a later poll.
                if (Channels != null && hotSwapA != HotswapA)
                {
                    var chRrhA = (CIURRHChannel)Channels.Single(x => x.Id == Domain.Channel.RRH_1 && x.Type == ChannelInterfaceType.RemoteRadioHead);
                    chRrhA.OnHotSwap(hotSwapA, rrh_a_bus, rrh_a_vsh, rrh_a_current);      // Trigger an event with power information if available
                    // The remembered state is updated only after the channel has been notified. If
                    // OnHotSwap throws a CIUException, HotswapA stays unchanged and the next poll
                    // repeats the notification.
                    HotswapA = hotSwapA;
                }

                // Read power information if enabled (if alert got thrown it's ACTUALLY disabled...)

                try
                {
                    // Same sequence as channel A, using sensor B and the RRH_2 channel.
                    var chRrhB = (CIURRHChannel)Channels.Single(x => x.Id == Domain.Channel.RRH_2 && x.Type == ChannelInterfaceType.RemoteRadioHead);

                    if (chRrhB.PowerApplied)
                    {
                        _hotSwapB.ReadBusVoltage(out rrh_b_bus);
                        _hotSwapB.ReadShuntVoltage(out rrh_b_vsh);
                        _hotSwapB.ReadShuntCurrent(out rrh_b_current);
                        Log(LogStatus.Info, "CHB: Bus voltage {0} Volts, shunt voltage {1} Volts, shunt current {2} Amps", rrh_b_bus, rrh_b_vsh, rrh_b_current);
                        chRrhB.OnPowerInformation(rrh_b_bus, rrh_b_vsh, rrh_b_current);
                    }
                }
                catch
                {
                    // Ignore errors - probably not initialised...
                }

                // Test the states reports via the bus and raise unsolicited event?

                if (Channels != null && hotSwapB != HotswapB)
                {
                    var chRrhB = (CIURRHChannel)Channels.Single(x => x.Id == Domain.Channel.RRH_2 && x.Type == ChannelInterfaceType.RemoteRadioHead);
                    chRrhB.OnHotSwap(hotSwapB, rrh_b_bus, rrh_b_vsh, rrh_b_current);      // Trigger an event with power information if available
                    HotswapB = hotSwapB;
                }
            }
            catch (CIUException ceq)
            {
                Log(LogStatus.Exception, "Exception polling device status {0}", ceq);
            }
            catch (VisaException vex)
            {
                Log(LogStatus.Exception, "VISA Exception polling device status {0}", vex);
            }

            // The detector is read only when at least one threshold is set. NaN means a threshold
            // is off, which is how ConfigureLOSignalMonitoring stores a disabled threshold.
            if (!double.IsNaN(_loMonitorLowerThreshold) || !double.IsNaN(_loMonitorUpperThreshold))
            {
                // For now - just send events IF there are thresholds (no normal/clear events defined) to allow for polling method
                try
                {
                    // Uses the double overload, so the raw count is converted before it is
                    // compared with the thresholds.
                    QueryADC(ChannelCardADC.LO_DET_ADC, out double loVoltage);
                    
                    if (!double.IsNaN(_loMonitorLowerThreshold))
                    {
                        // A reading exactly at the lower threshold counts as healthy. Example with
                        // a lower threshold of 0.5: a reading of 0.4 raises BelowThreshold once
                        // and latches the flag, and later readings of 0.3 stay silent. With manual
                        // reset off, a reading of 0.6 clears the flag so the next drop alerts
                        // again. With manual reset on, only ResetAlert or a reconfiguration clears
                        // it.
                        if (loVoltage >= _loMonitorLowerThreshold)
                        {
                            // Reset alert?

                            if (_loLowerThresholdAlarmed && !_loAlertManualReset)
                            {
                                _loLowerThresholdAlarmed = false;
                            }
                        }
                        else
                        {
                            if (!_loLowerThresholdAlarmed)
                            {
                                // The event carries the one-based BoardId, the reading and the
                                // threshold that was crossed.
                                OnLOSignalStatusAlert(new CIULOSignalEvent(CIULOSignalEvent.EventType.BelowThreshold, BoardId, loVoltage, _loMonitorLowerThreshold));
                                _loLowerThresholdAlarmed = true;
                            }
                        }
                    }

                    if (!double.IsNaN(_loMonitorUpperThreshold))
                    {
                        // The upper check is strict. A reading equal to the upper threshold raises
                        // no alarm and, when automatic reset is on, clears an earlier one.
                        if (loVoltage > _loMonitorUpperThreshold)
                        {
                            if (!_loUpperThresholdAlarmed)
                            {
                                OnLOSignalStatusAlert(new CIULOSignalEvent(CIULOSignalEvent.EventType.AboveThreshold, BoardId, loVoltage, _loMonitorUpperThreshold));
                                _loUpperThresholdAlarmed = true;
                            }
                        }
                        else
                        {
                            // Reset alert?

                            if (_loUpperThresholdAlarmed && !_loAlertManualReset)
                            {
                                _loUpperThresholdAlarmed = false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the earlier sections, this catch takes every exception type,
                    // including a parse failure or NotImplementedException from QueryADC.
                    Log(LogStatus.Exception, "Exception polling LO detector {0}", ex);
                }
            }

            // Log DUT-IF metrics for use

            try
            {
                // A foreach over a null Channels throws, and the bare catch absorbs that on any
                // poll that runs before the channels exist.
                foreach (var ch in Channels)
                {
                    if (ChannelInterfaceType.DutIf == ch.Type)
                    {
                        ((ICIUDUTIFChannel)ch).GetMetrics(out IDUTMetrics md);
                        // The prefix joins the one-based board id and the channel id with no
                        // separator between them.
                        Log(LogStatus.Info, 
                            $"{ch.ParentChannelCard.BoardId}{ch.Id} Metrics: PUP: {md.SuccessfulPowerUps}/{md.PowerUps}, PAE: {md.SuccessfulPathEnables}/{md.PathEnables}, AMP: {md.AMP3UnderVoltageIssuesRecoveredAfterRetries}/{md.AMP3UnderVoltageIssues}");
                    }
                }
            }
            catch
            {
                // Not definitely initialised...
            }
        }

        /// <summary>
        /// Invoked only from ServiceRoutine, so the handlers run on the monitor thread.
        /// </summary>
        private void OnLOSignalStatusAlert(CIULOSignalEvent e)
        {
            if (LOSignalStatusAlert != null)
            {
                LOSignalStatusAlert(this, e);
            }
        }

        /// <summary>
        /// Set from QueryStatus near the end of construction. It controls whether DUT-IF power-up
        /// and power-down touch the four IF supply bits.
        /// </summary>
        private bool IFModulePresent
        {
            get;
            set;
        }

        /// <summary>
        /// The header uses the parent address and the one-based board id. Each register's dump
        /// follows in a fixed order: head A/B, DUT-IF A/B, status, version, hardware version,
        /// hot-swap, control, power enable.
        /// </summary>
        internal string DumpRegisters()
        {
            StringBuilder outStr = new StringBuilder($"{Parent.Address} Channel Card {BoardId}:\n");

            outStr.Append(HeadControlChannelARegister.Dump(true, true));
            outStr.Append(HeadControlChannelBRegister.Dump(true, true));
            outStr.Append(DUTIFControlMostlyChannelARegister.Dump(true, true));
            outStr.Append(DUTIFControlMostlyChannelBRegister.Dump(true, true));
            outStr.Append(_registerChannelCardStatus.Dump(true, true));
            outStr.Append(_registerVersion.Dump(true, true));
            outStr.Append(_registerHWVersion.Dump(true, true));
            outStr.Append(_registerChannelCardHotSwapAndHeadModem.Dump(true, true));
            outStr.Append(ChannelCardControl.Dump(true, true));
            outStr.Append(_registerChannelCardEnablePowerControl.Dump(true, true));

            return outStr.ToString();
        }

        /// <summary>
        /// Callback for TraverseFileSystem during construction. It logs directories, the root, and
        /// files with their size, and ignores any other node type.
        /// </summary>
        private void FFSWalker(FlashFileSystem sender, FlashFileSystem.FileSystemNode node)
        {
            switch (node.Type)
            {
                case FlashFileSystem.FileSystemNode.ItemType.Directory:
                    Log(LogStatus.Info, "Directory: {0}", node.FullPath);
                    break;
                case FlashFileSystem.FileSystemNode.ItemType.Root:
                    Log(LogStatus.Info, "Drive: {0}", node.FullPath);
                    break;
                case FlashFileSystem.FileSystemNode.ItemType.File:
                    Log(LogStatus.Info, "File: {0}, {1} bytes ", node.FullPath, node.Size);
                    break;
            }
        }

        /// <summary>
        /// Version floor handed to QueryIDN. Any result other than NoError from that call aborts
        /// construction.
        /// </summary>
        private Version MinimumChannelVersion
        {
            get
            {
                return new Version(1, 1, 2);
            }
        }

        private string UnitSettingsFileName
        {
            get
            {
                return "settings.xml";
            }
        }

        /// <summary>
        /// Settings file at the calibration root. The two ProductionError paths below look for the
        /// same file name under each channel's path and are tried only when this one is missing.
        /// </summary>
        private string UnitSettingsFile
        {
            get
            {
                return _calibrationStorage.CalRootPath + '\\' + UnitSettingsFileName;
            }
        }

        private string UnitSettingsFileProductionErrorA
        {
            get
            {
                return _calibrationStorage.ChannelPath(Domain.Channel.RRH_1) + '\\' + UnitSettingsFileName;
            }
        }

        private string UnitSettingsFileProductionErrorB
        {
            get
            {
                return _calibrationStorage.ChannelPath(Domain.Channel.RRH_2) + '\\' + UnitSettingsFileName;
            }
        }

        /// <summary>
        /// Loads the file from the flash file system, decodes it as ASCII XML and returns the
        /// serial attribute of settings/ciu/channelcard. A missing node or attribute, an unreadable
        /// file or bad XML is logged and yields null. The constructor takes null as the signal to
        /// keep the IDN serial.
        /// </summary>
        private string ReadSerialNumber(string file)
        {
            string serialNumber = null;

            try
            {
                _flashFileSystem.GetFile(file, out byte[] data);
                var doc = new XmlDocument();
                doc.LoadXml(Encoding.ASCII.GetString(data));

                XmlNode node = doc.SelectSingleNode("settings/ciu/channelcard");

                if (node != null)
                {
                    if (node.Attributes["serial"] != null)
                    {
                        serialNumber = node.Attributes["serial"].Value;
                    }
                    else
                    {
                        Log(LogStatus.Error, "Channel Card serial missing from settings!");     // Non-fatal
                    }
                }
                else
                {
                    Log(LogStatus.Error, "Channel Card node missing from settings!");       // Non-fatal
                }
            }
            catch (Exception ex)
            {
                Log(LogStatus.Exception, "Exception reading settings {0}", ex);
            }

            return serialNumber;
        }

        // Constructor

        internal CIUChannelCard(CIUManagement parent, uint boardId, Logger logInstance, int timeout, uint pollFrequency)
            : base(logInstance, $"{parent.Address} Channel Card {boardId + 1}")
        {
            // boardId arrives zero-based. BoardId, the logger name and OpenInterface all use
            // boardId + 1, while the VISA client name keeps the zero-based value. Example: boardId
            // 0 gives BoardId 1 and the client name CIU<address>CHCARD0.
            Parent = parent;
            BoardId = boardId + 1;  // Convert from zero-based ID

            // Monitoring starts off, with both thresholds NaN and manual reset on, which matches
            // the defaults of ConfigureLOSignalMonitoring.
            _loMonitorLowerThreshold = double.NaN;
            _loMonitorUpperThreshold = double.NaN;
            _loLowerThresholdAlarmed = false;
            _loUpperThresholdAlarmed = false;
            _loAlertManualReset = true;

            // Open a hardware interface and register common elements

            Log(LogStatus.Info, "Creating initial connection to channel card....");

            if (Debugger.IsAttached)
            {
                Log(LogStatus.Warning, "Detected running in/attached to debugger.");
            }

            HWPollFrequency = pollFrequency;    // Periodic monitor thread - DISABLED (Zero) allows for testing

            // The client is created before anything is validated. Each throwing path further down
            // removes it from VisaClientManagement before the exception leaves the constructor.
            ChannelCardInstance = Parent.VisaClientManagement.CreateClient(
                Parent.Address, "hislipCHCARD", "CHCARD", $"CIU{parent.Address}CHCARD{boardId}", logInstance, timeout, BoardId);

            // The handler only logs connectivity changes; nothing in this class reconnects.
            ChannelCardInstance.VisaConnectivity += ChannelCardInstance_VisaConnectivity;

            // Polling service thread to monitor clock status and temp sensor
            
            _serviceThread = new Helpers.PeriodicServiceThread(this, $"CIUChannelThread{BoardId}", HWPollFrequency, ServiceRoutine);
            // Staggers the cards: BoardId 1 starts at once and BoardId 3 waits 2000 ms. The thread
            // is only created here; Start comes later, after the hardware defaults are written and
            // the sensors initialised.
            _serviceThread.InitialDelay = 1000 * (BoardId - 1);         // Offset first thread execution by 1 second on each thread

            // Create register handlers to simplify access

            CIUVisaClient.ScpiErrorCodes scpiError;

            // Registers and sensors are built only when the interface opens. Otherwise the final
            // else branch removes the client and throws CIUException with the SCPI code.
            if ((scpiError = ChannelCardInstance.OpenInterface(BoardId)) == CIUVisaClient.ScpiErrorCodes.NoError)
            {
                _registerChannelCardStatus = new RegisterChannelCardStatus(ChannelCardInstance.BaseAddress, ChannelCardInstance);
                _registerVersion = new RegisterVersion(ChannelCardInstance.BaseAddress, ChannelCardInstance);
                _registerHWVersion = new RegisterHWVersion(ChannelCardInstance.BaseAddress, ChannelCardInstance);
                _registerChannelCardHotSwapAndHeadModem = new RegisterChannelCardHotSwapAndHeadModem(ChannelCardInstance.BaseAddress, ChannelCardInstance);
                ChannelCardControl = new RegisterChannelCardControl(ChannelCardInstance.BaseAddress, ChannelCardInstance);
                _registerChannelCardEnablePowerControl = new RegisterChannelCardEnablePowerControl(ChannelCardInstance.BaseAddress, ChannelCardInstance);

                // Xilinx SPI + flash access

                _xilinxSPI = new XilinxFlashSPI(logInstance, ChannelCardInstance, "FLASH SPI", ChannelCardInstance.BaseAddress + 0x08000000);

                // Head and DUT interface specifics

                HeadControlChannelARegister = new RegisterHeadControlChannelA(ChannelCardInstance.BaseAddress, ChannelCardInstance);
                HeadControlChannelBRegister = new RegisterHeadControlChannelB(ChannelCardInstance.BaseAddress, ChannelCardInstance);
                DUTIFControlMostlyChannelARegister = new RegisterDUTIFControlMostlyChannelA(ChannelCardInstance.BaseAddress, ChannelCardInstance);
                DUTIFControlMostlyChannelBRegister = new RegisterDUTIFControlMostlyChannelB(ChannelCardInstance.BaseAddress, ChannelCardInstance);

                // Create record in our client instance

                ChannelCardInstance.DefineRegister(HeadControlChannelARegister);
                ChannelCardInstance.DefineRegister(HeadControlChannelBRegister);
                ChannelCardInstance.DefineRegister(DUTIFControlMostlyChannelARegister);
                ChannelCardInstance.DefineRegister(DUTIFControlMostlyChannelBRegister);
                ChannelCardInstance.DefineRegister(_registerChannelCardStatus);
                ChannelCardInstance.DefineRegister(_registerVersion);
                ChannelCardInstance.DefineRegister(_registerHWVersion);
                ChannelCardInstance.DefineRegister(_registerChannelCardHotSwapAndHeadModem);
                ChannelCardInstance.DefineRegister(ChannelCardControl);
                ChannelCardInstance.DefineRegister(_registerChannelCardEnablePowerControl);

                // I2C sensors

                _tempSensor = new AD7747(this, logInstance, ChannelCardInstance);
                // Each hot-swap sensor gets its own channel letter and a base address offset from
                // the client base.
                _hotSwapA = new TPS2483(this, 'A', logInstance, ChannelCardInstance, ChannelCardInstance.BaseAddress + 0x080E0000);
                _hotSwapB = new TPS2483(this, 'B', logInstance, ChannelCardInstance, ChannelCardInstance.BaseAddress + 0x080F0000);

                // Basic properties

                string model, id, serial, firmware;

                // The model, id, serial and firmware strings are used only on the NoError path.
                // Any other result goes to the else branch, which removes the client and throws.
                if ((scpiError = ChannelCardInstance.QueryIDN(MinimumChannelVersion, out model, out id, out serial, out firmware)) == CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    Log(LogStatus.Info, "Created initial connection to Channel Card {0}, {1}, {2}", model, serial, firmware);

                    // Model and id must match exactly (ordinal comparison). Anything else aborts
                    // construction with a CIUException after the registers and sensors have
                    // already been created; the VISA client is removed first, as no caller holds it.
                    if (!model.Equals("E7770", StringComparison.InvariantCulture))
                    {
                        Log(LogStatus.Exception, "Invalid model type - expected E7770 {0}!", model);
                        Parent.VisaClientManagement.RemoveClient(ChannelCardInstance);
                        throw new CIUException($"Invalid model type - expected E7770 {model}!");
                    }

                    if (!id.Equals("hislipCHCARD", StringComparison.InvariantCulture))
                    {
                        Log(LogStatus.Exception, "Invalid channel card hardware {0}!", id);
                        Parent.VisaClientManagement.RemoveClient(ChannelCardInstance);
                        throw new CIUException($"Invalid channel card hardware {id}!");
                    }

                    // The IDN serial is provisional. A readable serial from the flash settings
                    // file replaces it further down.
                    Serial = serial;
                    FWRevision = firmware;

                    // Check for module presence (required for RRH/Mod image)

                    QueryStatus(out byte stateBoardId, out bool stateClockStatus, out bool stateIf);
                    Log(LogStatus.Info, $"Channel Card {BoardId}: DUT-IF module {(stateIf ? "fitted" : "not fitted")}");

                    // Seeds ClockStatus so that the monitor thread raises ClockStatusChanged only
                    // on a later change.
                    ClockStatus = stateClockStatus;

                    // Parse revision & HW details

                    uint val = _registerVersion.Query();

                    // Filled in at the end of construction; Channels stays null until then.
                    List<ICIUChannel> channelList = new List<ICIUChannel>();

                    // Check if we are running on the golden image

                    if ((val & 0xFF000000) == 0xF0000000)
                    {
                        // Example: a version word of 0xF0123456 sets the fallback flag, while
                        // 0x01123456 clears it. Only a top byte of exactly 0xF0 counts.
                        RunningFPGAFallbackImage = true;
                    }
                    else
                    {
                        RunningFPGAFallbackImage = false;
                    }

                    FpgaVersion = (short)Helpers.ExtractBits(val, 0, 24);   // Drop the top byte - not major version

                    val = _registerHWVersion.Query();
                    HwVersion = (byte)Helpers.ExtractBits(val, RegisterHWVersion.BitsVersion, 16);      // Binary
                    HwRevision = (byte)Helpers.ExtractBits(val, RegisterHWVersion.BitsHardwareId, 16);  // Alpha

                    // Configure fixed bits/units (only required once, use destructive mode for writes)

                    val = 0;

                    HeadControlChannelARegister.Clear();    // No write protection as we are configuring fixed values
                    HeadControlChannelBRegister.Clear();
                    DUTIFControlMostlyChannelBRegister.SetBitDestructive(RegisterDUTIFControl.BitLoopbackControl_INCONSISTENT);    // Contradictory naming - need to enable digital data loopback!
                    DUTIFControlMostlyChannelARegister.Clear();

                    // Enable power supplies for 5.6V (needed for LO source at least!)

                    _registerChannelCardEnablePowerControl.SetBitDestructive(RegisterChannelCardEnablePowerControl.BitLOPowerEnable);
                    // Adds the two switch supplies to the LO supply written just before. The RRH
                    // power-down path later re-asserts these same three bits instead of clearing
                    // them.
                    _registerChannelCardEnablePowerControl.SetBit(new byte[]
                        {
                            RegisterChannelCardEnablePowerControl.BitSWAPowerEnable,
                            RegisterChannelCardEnablePowerControl.BitSWBPowerEnable
                        });

                    // Set control register values

                    Helpers.ApplyBitValue(ref val, RegisterChannelCardControl.BitSW9ACtrl, true);       // Mod present - CIU 2.0 boards reserved, set CIU3+ comm route
                    Helpers.ApplyBitValue(ref val, RegisterChannelCardControl.BitSW9BCtrl, false);      // MOD channel B, don't set
                    Helpers.ApplyBitValue(ref val, RegisterChannelCardControl.BitSW8Ctrl, false);       // USB, ignore
                    Helpers.ApplyBitValue(ref val, RegisterChannelCardControl.BitSW3CtrlFPGA, true);    // Enable DUT-IF module - CIU 2.0 boards reserved, route to DUT-IF for 3.x. Note also controls Channel A HW trigger input (PXI lines)
                    Helpers.ApplyBitValue(ref val, RegisterChannelCardControl.BitSW6CtrlFPGAFixed, true);        // Enable LO switch
                    Helpers.ApplyBitValue(ref val, RegisterChannelCardControl.BitSW1And5CtrlFPGA, true);        // Enable LO clock distribution (switch and amplifier)

                    // val collects bits 0, 3, 5 and 6, so Update is given 0x69. Every other
                    // control bit starts at 0, including both attenuation fields, the half-step
                    // bit and the LEDs. Read back through QueryLOAttenuation, zero fields invert
                    // to 15 and the clear half-step bit adds 0.5. Both attenuators therefore
                    // report 15.5 until ApplyLOAttenuation runs.
                    ChannelCardControl.Update(val);

                    // Initialise hot swap controller sensors (required at this point to monitor power consumption and take actions
                    // when enabling user features)

                    try
                    {
                        // A sensor that fails to initialise is logged and construction continues.
                        // The hot-swap methods check Initialised before they use a sensor.
                        _hotSwapA.Initialise(true);
                    }
                    catch (CIUException ceq)
                    {
                        Log(LogStatus.Error, "Exception initialising Hot Swap Sensor A - functionality might not be available {0}", ceq);
                        // Not a fatal error - log as error so that testers can observe
                    }

                    try
                    {
                        _hotSwapB.Initialise(true);
                    }
                    catch (CIUException ceq)
                    {
                        Log(LogStatus.Error, "Exception initialising Hot Swap Sensor B - functionality might not be available {0}", ceq);
                        // Not a fatal error - log as error so that testers can observe
                    }

                    // Raise a warning if we couldn't initialise the temperature sensor

                    try
                    {
                        _tempSensor.Initialise(true);
                    }
                    catch (CIUException ceq)
                    {
                        Log(LogStatus.Error, "Exception initialising temperature sensor- functionality might not be available {0}", ceq);
                        // Not a fatal error - log as error so that testers can observe
                    }

                    // Reset monitoring counter

                    FirmwareCommunicationsRetries = 0;
                    // Zeroing the property first means this query logs a warning for any non-zero
                    // count the firmware already holds.
                    QueryCommsRetries();

                    // Start polling thread (13/01/2021: Test code shows that channel card can be disabled after but VI instrument remains active - thread also kills connection - order matters...)

                    if (HWPollFrequency != 0)
                    {
                        // The thread starts before the flash and the channels are set up, so
                        // ServiceRoutine can run while Channels is still null.
                        _serviceThread.Start();
                        Log(LogStatus.Info, "Started Channel Card {1} monitor thread (@ {0} milliseconds)", _serviceThread.ServiceInterval, BoardId);
                    }
                    else
                    {
                        Log(LogStatus.Warning, "**** Channel Card Service thread not used - ClockStatus event will not work and there will be no LO monitoring!");
                    }

                    // Initialise flash device

                    Log(LogStatus.Info, "Initialising flash device....");
                    
                    try
                    {
                        // A FlashException from creation or Init leaves _flashDevice null.
                        // Construction still finishes, but the file system is skipped, and
                        // UpdateFPGA and ValidateFPGAImage then throw CIUException.
                        _flashDevice = new FlashN25Q256A(_xilinxSPI);
                        _flashDevice.Init();
                        Log(LogStatus.Info, "Flash device initialised");
                    }
                    catch (FlashException fex)
                    {
                        Log(LogStatus.Error, "Failed to initialise flash device {0}", fex);
                        _flashDevice = null;
                    }

                    // Initialise file system

                    if (_flashDevice != null)
                    {
                        Log(LogStatus.Info, "Initialising flash file system....");

                        try
                        {
                            // 25/11/2020: Bumped to support two consequent power blocks for calibration in 1 volume (128Kbyte * #blocks -- #blocks = number of 128kbyte blocks in each!)
                            _flashFileSystem = new FlashFileSystem(_flashDevice, FlashFileSystemAddress, CIUCalibrationStorage.CalSizeMB * 1024 * 1024, 1024, CIUCalibrationStorage.CalVolume);

                            try
                            {
                                // A FlashFileSystemException from Initialise keeps the object and
                                // logs only a warning. The content walk runs only when the file
                                // system reports Initialised. Exceptions from constructing the
                                // file system null the field instead.
                                _flashFileSystem.Initialise();

                                Log(LogStatus.Info, "Initialised flash file system.");

                                if (_flashFileSystem.InitialisationState == FlashFileSystem.State.Initialised)
                                {
                                    Log(LogStatus.Info, "Dump file system content....");
                                    _flashFileSystem.TraverseFileSystem(FFSWalker);
                                }
                            }
                            catch (FlashFileSystemException)
                            {
                                Log(LogStatus.Warning, "Failed to query file system {0}", _flashFileSystem.InitialisationState);
                            }
                        }
                        catch (FlashException fex)
                        {
                            Log(LogStatus.Error, "Failed to initialise flash file system {0}", fex);
                            _flashFileSystem = null;
                        }
                        catch (FlashFileSystemException ffex)
                        {
                            Log(LogStatus.Error, "Failed to initialise flash file system {0}", ffex);
                            _flashFileSystem = null;
                        }
                    }

                    // Initialise calibration access (Psuedo-EEPROM)

                    _calibrationStorage = new CIUCalibrationStorage(this, ref _flashFileSystem, LogInstance);

                    // Settings files are looked up in order: calibration root, then channel A's
                    // path, then channel B's. The first file that exists is used even if its
                    // serial cannot be read, in which case the IDN serial is put back.
                    if (_calibrationStorage.IsFFSValid)
                    {
                        if (_flashFileSystem.Exists(UnitSettingsFile, true))
                        {
                            Serial = ReadSerialNumber(UnitSettingsFile);

                            if (Serial == null)
                            {
                                Serial = serial;
                                Log(LogStatus.Warning, "Channel Card serial number could not be read!");
                            }
                            else
                            {
                                Log(LogStatus.Info, "Card serial {0}", Serial);
                            }
                        }
                        else if (_flashFileSystem.Exists(UnitSettingsFileProductionErrorA, true))
                        {
                            Serial = ReadSerialNumber(UnitSettingsFileProductionErrorA);

                            if (Serial == null)
                            {
                                Serial = serial;
                                Log(LogStatus.Warning, "Channel Card serial number could not be read!");
                            }
                            else
                            {
                                Log(LogStatus.Info, "Card serial {0}", Serial);
                            }
                        }
                        else if (_flashFileSystem.Exists(UnitSettingsFileProductionErrorB, true))
                        {
                            Serial = ReadSerialNumber(UnitSettingsFileProductionErrorB);

                            if (Serial == null)
                            {
                                Serial = serial;
                                Log(LogStatus.Warning, "Channel Card serial number could not be read!");
                            }
                            else
                            {
                                Log(LogStatus.Info, "Card serial {0}", Serial);
                            }
                        }
                        else
                        {
                            Log(LogStatus.Warning, "Unit serial not recorded in flash");
                        }
                    }

                    // Create channels

                    channelList.Add(new CIURRHChannel(this, Domain.Channel.RRH_1, LogInstance, ChannelCardInstance));
                    // Each physical channel id gets two objects, one RRH and one DUT-IF, for RRH_1
                    // and RRH_2, all sharing this card's VISA client. The Single lookups in
                    // ServiceRoutine rely on there being exactly one RRH entry per id.
                    channelList.Add(new CIURRHChannel(this, Domain.Channel.RRH_2, LogInstance, ChannelCardInstance));

                    // The DUT-IF channels receive the module-present flag and the shared
                    // calibration storage, passed by reference.
                    channelList.Add(new CIUDUTIFChannel(this, Domain.Channel.RRH_1, LogInstance, ChannelCardInstance, stateIf, ref _calibrationStorage));
                    channelList.Add(new CIUDUTIFChannel(this, Domain.Channel.RRH_2, LogInstance, ChannelCardInstance, stateIf, ref _calibrationStorage));

                    IFModulePresent = stateIf;

                    // Save to member array

                    Channels = channelList.ToArray();
                }
                else
                {
                    // IDN failure path: the client is removed and a CIUException carrying the SCPI
                    // code is thrown.
                    Log(LogStatus.Exception, "Failed to query IDN {0}", scpiError);
                    Parent.VisaClientManagement.RemoveClient(ChannelCardInstance);
                    throw new CIUException($"SCPI query failed {scpiError}");
                }
            }
            else
            {
                Log(LogStatus.Exception, "Failed to create initial hardware connection {0}", scpiError);
                Parent.VisaClientManagement.RemoveClient(ChannelCardInstance);
                throw new CIUException($"SCPI query failed {scpiError}");
            }
        }

        /// <summary>
        /// The empty catch keeps a failed cast or logging error from propagating back to whoever
        /// raised the connectivity event.
        /// </summary>
        private void ChannelCardInstance_VisaConnectivity(object sender, CIUVisaClient.VISAStatus status)
        {
            try
            {
                CIUVisaClient client = (CIUVisaClient)sender;
                Log(LogStatus.Error, "Change in state of VISA connection: {0} {1}", client.Address, status);
            }
            catch
            {
            }
        }

        #region ICIUChannelCard interface

        /// <summary>
        /// Null until SetLoOptions has been called.
        /// </summary>
        public ICIULoCard LOCard
        {
            get
            {
                return AssociatedLO;
            }
        }

        internal ICIULoCard AssociatedLO
        {
            get;
            private set;
        }
        /// <summary>
        /// Stores the caller's reference; the ref parameter is never assigned, so nothing is
        /// written back. Logging loSource.Data.Id happens first, so a null argument throws before
        /// anything is stored.
        /// </summary>
        public void SetLoOptions(ref ICIULoCard loSource)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.SetLoOptions({0})", loSource.Data.Id);

            AssociatedLO = loSource;

            Log(LogStatus.ApiExit, "ICIUChannelCard.SetLoOptions()");
        }

        /// <summary>
        /// Trigger configuration is handled by the parent management object. This method and the
        /// two after it only add the one-based BoardId and log entry and exit.
        /// </summary>
        public void ConfigureBncTriggers(bool enable, bool enableTestMode = false)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.ConfigureBncTriggers({0}, {1})", enable, enableTestMode);

            Parent.ConfigureBncTriggers(BoardId, enable, enableTestMode);

            Log(LogStatus.ApiExit, "ICIUChannelCard.ConfigureBncTriggers()");
        }

        public void ConfigureBncTriggerMapping(BncTrigger bncPort, ChannelCardTrigger ccTrigger, bool invertTrigger)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.ConfigureBncTriggerMapping({0}, {1}, {2})", bncPort, ccTrigger, invertTrigger);

            Parent.ConfigureBncTriggerMapping(BoardId, bncPort, ccTrigger, invertTrigger);

            Log(LogStatus.ApiExit, "ICIUChannelCard.ConfigureBncTriggerMapping()");
        }

        public void TestTrigger(ChannelCardTrigger ccTrigger, bool state)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.TestTrigger({0}, {1})", ccTrigger, state);

            Parent.TestTrigger(BoardId, ccTrigger, state);

            Log(LogStatus.ApiExit, "ICIUChannelCard.TestTrigger()");
        }

        /// <summary>
        /// Rejects values outside ChannelCardADC, then sends ":AD7888:RD? n" with the enum's
        /// numeric value. The reply is parsed with Int16.Parse, so a non-numeric or out-of-range
        /// reply throws FormatException or OverflowException. A SCPI error throws CIUException.
        /// </summary>
        public void QueryADC(ChannelCardADC channel, out short adc)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.QueryADC({0})", channel);

            adc = 0;

            if (!Enum.IsDefined(typeof(ChannelCardADC), channel))
            {
                Log(LogStatus.Exception, "The specified channel is not valid {0}", channel);
                throw new ArgumentOutOfRangeException(nameof(channel), channel, "The specified channel is not valid");
            }

            CIUVisaClient.ScpiErrorCodes scpiError;
            string resp;

            if ((scpiError = ChannelCardInstance.Query($":AD7888:RD? {(short)channel}", out resp)) == CIUVisaClient.ScpiErrorCodes.NoError)
            {
                adc = Int16.Parse(resp);
            }
            else
            {
                Log(LogStatus.Exception, "Failed to query ADC {0}", scpiError);
                throw new CIUException($"SCPI query failed {scpiError}");
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.QueryADC() : {0}", adc);
        }

        /// <summary>
        /// For channels 0-7, the raw count is converted as a 12-bit reading against
        /// Helpers.Voltage3_3. Higher enum values throw NotImplementedException, after the raw read
        /// has already been made.
        /// </summary>
        public void QueryADC(ChannelCardADC channel, out double adc)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.QueryADC({0})", channel);

            short rawAdc;

            QueryADC(channel, out rawAdc);

            adc = 0.0;

            if ((uint)channel <= 7)  // Excluding temperature sensor!
            {
                adc = Helpers.ConvertADCReading(rawAdc, 12, Helpers.Voltage3_3);
            }
            else
            {
                Log(LogStatus.Exception, "Conversion not defined yet!");
                throw new NotImplementedException("Conversion not defined yet!");
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.QueryADC() : {0}", adc);
        }

        /// <summary>
        /// Inclusive limits checked by ApplyLOAttenuation. The integer part of 15.5 is 15, the
        /// largest value a four-bit field holds.
        /// </summary>
        private double MinLOAttenuation
        {
            get
            {
                return 0.0;
            }
        }

        private double MaxLOAttenuation
        {
            get
            {
                return 15.5;
            }
        }

        /// <summary>
        /// Validation runs in this order: the fractional parts must match, the shared fraction must
        /// be .0 or .5, then each value must lie in 0.0-15.5. Examples: 3.5 with 7.5 passes; 3.5
        /// with 7.0 fails the first test; 3.25 with 3.25 fails the second; 16.0 with 1.0 fails the
        /// range check on att1.
        /// </summary>
        public void ApplyLOAttenuation(double att1, double att2)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.ApplyLOAttenuation({0}, {1})", att1, att2);

            if (Helpers.GetFractional(att1) == Helpers.GetFractional(att2))
            {
                if (0.5 == Helpers.GetFractional(att1) || 0.0 == Helpers.GetFractional(att1))
                {
                    if (att1 >= MinLOAttenuation && att1 <= MaxLOAttenuation)
                    {
                        if (att2 >= MinLOAttenuation && att2 <= MaxLOAttenuation)
                        {
                            // The truncated integer part is inverted before it is inserted. For
                            // 3.5, the integer 3 becomes a value ending in binary 1100, so the
                            // field reads 1100; 0 gives 1111 and 15 gives 0000. The half-step bit
                            // is then written clear for .5 values and set for .0 values.
                            ChannelCardControl.InsertValue(~(uint)att1, RegisterChannelCardControl.BitsAtt1, 4);
                            ChannelCardControl.InsertValue(~(uint)att2, RegisterChannelCardControl.BitsAtt2, 4);            // Maximums chosen to allow for clearing as integer part is inverted!)
                            ChannelCardControl.UpdateBit(RegisterChannelCardControl.BitAtt1And2P0, (0.5 == Helpers.GetFractional(att1)) ? false : true);
                        }
                        else
                        {
                            Log(LogStatus.Exception, "Attenuation value out of range (should be between {0} and {1} - received {2})", MinLOAttenuation, MaxLOAttenuation,
                                att2);
                            throw new ArgumentOutOfRangeException(nameof(att2),
                                $"Attenuation value out of range (should be between {MinLOAttenuation} and {MaxLOAttenuation} - received {att2})");
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Attenuation value out of range (should be between {0} and {1} - received {2})", MinLOAttenuation, MaxLOAttenuation,
                            att1);
                        throw new ArgumentOutOfRangeException(nameof(att1),
                            $"Attenuation value out of range (should be between {MinLOAttenuation} and {MaxLOAttenuation} - received {att1})");
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Fractional part of attenuation values must be .0 or .5!");
                    throw new ArgumentException();
                }
            }
            else
            {
                Log(LogStatus.Exception, "Fractional part of attenuation values must match!");
                throw new ArgumentException("Fractional part of attenuation values must match!", nameof(att1));
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.ApplyLOAttenuation()");
        }

        /// <summary>
        /// Reverses ApplyLOAttenuation. Each four-bit field is inverted and masked to 0-15, then
        /// 0.5 is added to both values when bit 8 is clear. Example: fields 1100 and 1000 with bit
        /// 8 clear read back as 3.5 and 7.5.
        /// </summary>
        public void QueryLOAttenuation(out double att1, out double att2)
        {
            att1 = att2 = 0.0;

            Log(LogStatus.ApiEnter, "ICIUChannelCard.QueryLOAttenuation()");

            uint configuration = ChannelCardControl.Query();

            // Int/frac parts are independent for LO ch. 1/2 allowing for addition of 0.5

            att1 = ~Helpers.ExtractBits(configuration, RegisterChannelCardControl.BitsAtt1, 4) & 0x0F;
            att2 = ~Helpers.ExtractBits(configuration, RegisterChannelCardControl.BitsAtt2, 4) & 0x0F;
            if (!Helpers.IsBitSet(configuration, RegisterChannelCardControl.BitAtt1And2P0))
            {
                att1 += 0.5;
                att2 += 0.5;
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.QueryLOAttenuation() : {0}, {1}", att1, att2);
        }

        public uint BoardId
        {
            get;
            private set;
        }

        public string Serial
        {
            get;
            private set;
        }

        /// <summary>
        /// Reports a version 2 card when no serial is set or the serial is exactly "0" or "1"; any
        /// other serial reports false.
        /// </summary>
        public bool IsV2
        {
            get
            {
                bool version = false;

                if (Serial == null || Serial.Equals("0", StringComparison.InvariantCulture) || Serial.Equals("1", StringComparison.InvariantCulture))
                {
                    version = true;
                }

                return version;
            }
        }

        /// <summary>
        /// Seeded during construction and refreshed only by the monitor thread. With a zero poll
        /// frequency it keeps its construction value.
        /// </summary>
        public bool ClockStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// Last hot-swap state passed to the RRH channel. It starts false, so a first poll that
        /// finds the alert pin low notifies the channel.
        /// </summary>
        private bool HotswapA
        {
            get;
            set;
        }

        private bool HotswapB
        {
            get;
            set;
        }

        public bool RunningFPGAFallbackImage
        {
            get;
            private set;
        }

        public short FpgaVersion
        {
            get;
            private set;
        }

        public byte HwVersion
        {
            get;
            private set;
        }

        public byte HwRevision
        {
            get;
            private set;
        }

        public string FWRevision
        {
            get;
            private set;
        }

        /// <summary>
        /// Null until construction finishes, then holds the four channel objects.
        /// </summary>
        public ICIUChannel[] Channels
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns true only when no channel of a different interface type has power, so RRH and
        /// DUT-IF use exclude each other on one card. Example: with the DUT-IF channel for RRH_1
        /// powered, a request for RemoteRadioHead logs a count of 1 and returns false.
        /// </summary>
        internal bool CheckPowerStatusCompatible(ChannelInterfaceType desired)
        {
            bool result = false;

            if (Channels != null)
            {
                var powered = Channels.Where(x => x.Type != desired && x.PowerApplied);
                
                if (powered == null || powered.Count() == 0)
                {
                    result = true;
                }
                else
                {
                    Log(LogStatus.Error, "Can't apply power - there are {0} devices of opposing interface type to {1}", powered.Count(), desired);
                }
            }
            else
            {
                Log(LogStatus.Exception, "Successful enumeration should have completed first!");
                throw new CIUException("Successful enumeration should have completed first!");
            }

            return result;
        }

        // Apply relay settings stuff

        internal void SetRFOptionRRH(Domain.Channel chan, bool enable)
        {
            // The two relays work in opposite senses: enabling RRH_1 clears SW9A, while enabling
            // RRH_2 sets SW9B. Channel ids other than these two are ignored. SW9A set matches the
            // constructor default and the power-down path.
            if (chan == Domain.Channel.RRH_1)
            {
                ChannelCardControl.UpdateBit(RegisterChannelCardControl.BitSW9ACtrl, (enable ? false : true));
            }
            else if (Domain.Channel.RRH_2 == chan)
            {
                ChannelCardControl.UpdateBit(RegisterChannelCardControl.BitSW9BCtrl, enable);
            }
        }

        /// <summary>
        /// Shared supplies are switched only when no channel of the requested type has power yet;
        /// otherwise the register is left alone. RRH use sets the modem, both switch supplies and
        /// the LO supply. DUT-IF use sets the four IF rails, and only when the module is fitted.
        /// </summary>
        internal void CommonChannelChannelsPowerUp(ChannelInterfaceType desired)
        {
            if (Channels != null)
            {
                var powered = Channels.Where(x => x.Type == desired && x.PowerApplied);

                if (powered == null || powered.Count() == 0)
                {
                    if (ChannelInterfaceType.RemoteRadioHead == desired)
                    {
                        // Modem and control heads

                        _registerChannelCardEnablePowerControl.SetBit(new byte[]
                            {
                                RegisterChannelCardEnablePowerControl.BitModemPowerEnable,
                                RegisterChannelCardEnablePowerControl.BitSWAPowerEnable,
                                RegisterChannelCardEnablePowerControl.BitSWBPowerEnable,
                                RegisterChannelCardEnablePowerControl.BitLOPowerEnable,
                            });
                    }
                    else
                    {
                        // Only power IF components if we have the module fitted

                        if (IFModulePresent)
                        {
                            // IF power supplies

                            _registerChannelCardEnablePowerControl.SetBit(new byte[]
                                {
                                    RegisterChannelCardEnablePowerControl.BitP6V0Enable,
                                    RegisterChannelCardEnablePowerControl.BitP5V0Enable,
                                    RegisterChannelCardEnablePowerControl.BitN4V0Enable,
                                    RegisterChannelCardEnablePowerControl.BitP3V3Enable
                                });
                        }
                    }
                }
                else
                {
                    // It appears that as we don't get a closed event we can't switch supplies off here!
                }

                // As everything is linked to power (modem can be accessed if control heads are fitted....) we don't
                // need to configure channel paths here!
            }
            else
            {
                Log(LogStatus.Exception, "Successful enumeration should have completed first!");
                throw new CIUException("Successful enumeration should have completed first!");
            }
        }

        /// <summary>
        /// Runs only when no channel of the given type still has power. It restores SW9A set and
        /// clears SW9B and SW8. For RRH it then clears only the modem power and re-asserts the SWA,
        /// SWB and LO supplies; for DUT-IF it clears the four IF rails when the module is fitted.
        /// </summary>
        internal void CheckAllChannelsPowerDownState(ChannelInterfaceType desired)
        {
            if (Channels != null)
            {
                var enabled = Channels.Where(x => x.Type == desired && x.PowerApplied);

                if (enabled == null || enabled.Count() == 0)
                {
                    ChannelCardControl.SetBit(new byte[]
                        {
                            RegisterChannelCardControl.BitSW9ACtrl
                        });

                    // Turn off power bits (and also any communications relay that might have selected a control card or DUT-IF path at this point)

                    ChannelCardControl.ClearBit(new byte[]
                        {
                            RegisterChannelCardControl.BitSW9BCtrl
                        });
                    ChannelCardControl.ClearBit(new byte[]
                        {
                            RegisterChannelCardControl.BitSW8Ctrl
                        });

                    if (ChannelInterfaceType.RemoteRadioHead == desired)
                    {
                        // Modem RX/TX and SWA/B (including control head functionality)

                        _registerChannelCardEnablePowerControl.ClearBit(new byte[]
                            {
                                RegisterChannelCardEnablePowerControl.BitModemPowerEnable
                            });

                        _registerChannelCardEnablePowerControl.SetBit(new byte[]    // Force in case of firmware bug
                            {
                                RegisterChannelCardEnablePowerControl.BitSWAPowerEnable,
                            });
                        _registerChannelCardEnablePowerControl.SetBit(new byte[]
                            {
                                RegisterChannelCardEnablePowerControl.BitSWBPowerEnable,
                            });
                        _registerChannelCardEnablePowerControl.SetBit(new byte[]
                            {
                                RegisterChannelCardEnablePowerControl.BitLOPowerEnable
                            });
                    }
                    else
                    {
                        // Don't power IF components if we have the module is not fitted

                        if (IFModulePresent)
                        {
                            _registerChannelCardEnablePowerControl.ClearBit(new byte[]
                                {
                                    RegisterChannelCardEnablePowerControl.BitP6V0Enable,
                                    RegisterChannelCardEnablePowerControl.BitP5V0Enable,
                                    RegisterChannelCardEnablePowerControl.BitN4V0Enable,
                                    RegisterChannelCardEnablePowerControl.BitP3V3Enable
                                });
                        }
                    }
                }
            }
            else
            {
                Log(LogStatus.Exception, "Successful enumeration should have completed first!");
                throw new CIUException("Successful enumeration should have completed first!");
            }
        }

        /// <summary>
        /// Exposes the power-enable register to other classes in the assembly; this class itself
        /// writes through the private field.
        /// </summary>
        internal RegisterChannelCardEnablePowerControl PowerControlRegister
        {
            get
            {
                return _registerChannelCardEnablePowerControl;
            }
        }

        public event CIUClockStatusEventHandler ClockStatusChanged;
        /// <summary>
        /// Called only from ServiceRoutine, on the monitor thread, with null event args.
        /// </summary>
        private void OnClockStatusChanged(object sender, EventArgs args)
        {
            if (ClockStatusChanged != null)
            {
                ClockStatusChanged(sender, args);
            }
        }

        private int NumStatusLEDs
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Reads bits 30 and 31 in one QueryBits call and maps them in order: leds[0] is bit 30 and
        /// leds[1] is bit 31. Any other result count throws InvalidProgramException and leaves leds
        /// null.
        /// </summary>
        public void QueryStatusLEDs(out bool[] leds)
        {
            leds = null;

            Log(LogStatus.ApiEnter, "ICIUChannelCard.QueryStatusLEDs()");

            var bits = ChannelCardControl.QueryBits(new byte[]
                            {
                                RegisterChannelCardControl.BitStatusLED0,
                                RegisterChannelCardControl.BitStatusLED1
                            });

            if (bits.Count == NumStatusLEDs)
            {
                leds = new bool[NumStatusLEDs];

                for (int led = 0; led < NumStatusLEDs; led++)
                {
                    leds[led] = bits[(byte)(RegisterChannelCardControl.BitStatusLED0 + led)];
                }
            }
            else
            {
                Log(LogStatus.Exception, "Unexpected number of status LEDs");
                throw new InvalidProgramException("Unexpected number of status LEDs");
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.QueryStatusLEDs() : {0}", String.Join(",", leds));
        }

        /// <summary>
        /// Does a read-modify-write of the control register so that relay and attenuation bits keep
        /// their values. The array must have exactly two entries. Example: {true, false} sets bit
        /// 30 and clears bit 31.
        /// </summary>
        public void ApplyStatusLEDs(bool[] leds)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.ApplyStatusLEDs({0})", String.Join(",", leds));

            if (leds.Length != NumStatusLEDs)
            {
                Log(LogStatus.Exception, "LED array must be complete, specifying all LEDs ({0})", NumStatusLEDs);
                throw new ArgumentException($"LED array must be complete, specifying all LEDs ({NumStatusLEDs})", nameof(leds));
            }

            uint configuration = ChannelCardControl.Query();

            for (int led = 0; led < NumStatusLEDs; led++)
            {
                Helpers.ApplyBitValue(ref configuration, (byte)(RegisterChannelCardControl.BitStatusLED0 + led), leds[led]);
            }

            ChannelCardControl.Update(configuration);

            Log(LogStatus.ApiExit, "ICIUChannelCard.ApplyStatusLEDs()");
        }

        /// <summary>
        /// The field image lives at 0x400000 and the golden image at 0x0. Each slot spans 0x400000
        /// bytes (4 MB) below the file system at 0x800000.
        /// </summary>
        private uint FlashFPGAFieldImageAddress
        {
            get
            {
                return 0x400000;
            }
        }

        private uint FlashFPGAGoldenImageAddress
        {
            get
            {
                return 0x0;
            }
        }

        private uint FlashFileSystemAddress
        {
            // Flash images are 'up to 4Mbyte' - start the FFS above that into second sector of N25Q256A
            // Sufficient space allocated for 2 x calibration volumes (510 x 128K blocks for 256Mbits)
            get
            {
                return 0x800000;
            }
        }

        /// <summary>
        /// Parses the bit file, aligns its data to the flash erase block size and suspends the
        /// monitor thread for the whole write. The write erases and double-verifies, then the
        /// thread resumes. Any exception, including the missing-device case, resumes the thread and
        /// is rethrown, and ApiExit is logged only on success.
        /// </summary>
        public void UpdateFPGA(string imageFile, bool fieldImage = true)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.UpdateFPGA({0}, {1})", imageFile, fieldImage);

            try
            {
                if (_flashDevice != null)
                {
                    uint address = fieldImage ? FlashFPGAFieldImageAddress : FlashFPGAGoldenImageAddress;

                    XilinxBitFormat xba = new XilinxBitFormat(imageFile);

                    xba.AlignDataArray(_flashDevice.EraseBlockSize);

                    Log(LogStatus.Info, "About to update Channel Card firmware with image {0} ({1}, {2}, {3})", imageFile, xba.BuildDate, xba.FileDetails, xba.Part);

                    // Suspend monitor thread during write

                    SuspendMonitorThread(true, "Firmware Update");

                    FlashLib.BlockWriteEraseDoubleVerify(_flashDevice, address, xba.Data, 0, (uint)xba.Data.Length, 3, false);

                    // Resume monitor thread

                    SuspendMonitorThread(false, "Firmware Update");

                    Log(LogStatus.Info, "Firmware update complete");
                }
                else
                {
                    Log(LogStatus.Exception, "Flash device not available");
                    throw new CIUException("Flash device not available");
                }
            }
            catch (Exception e)
            {
                SuspendMonitorThread(false, "Firmware Update");

                Log(LogStatus.Exception, "UpdateFpga", e);

                throw;
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.UpdateFPGA()");
        }

        /// <summary>
        /// Same flow as UpdateFPGA, but it only compares the flash contents at the chosen address
        /// against the aligned image data. The failure log reuses the "UpdateFpga" tag.
        /// </summary>
        public void ValidateFPGAImage(string imageFile, bool fieldImage = true)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.ValidateFPGAImage({0}, {1})", imageFile, fieldImage);

            try
            {
                if (_flashDevice != null)
                {
                    uint address = fieldImage ? FlashFPGAFieldImageAddress : FlashFPGAGoldenImageAddress;

                    XilinxBitFormat xba = new XilinxBitFormat(imageFile);

                    xba.AlignDataArray(_flashDevice.EraseBlockSize);
                    
                    Log(LogStatus.Info, "About to validate Channel Card firmware against image {0} ({1}, {2}, {3})", imageFile, xba.BuildDate, xba.FileDetails, xba.Part);

                    // Suspend monitor thread during validation

                    SuspendMonitorThread(true, "Validate Firmware");

                    FlashLib.BlockValidateFlashData(_flashDevice, address, xba.Data);

                    // Resume monitor thread

                    SuspendMonitorThread(false, "Validate Firmware");
                }
                else
                {
                    Log(LogStatus.Exception, "Flash device not available");
                    throw new CIUException("Flash device not available");
                }
            }
            catch (Exception e)
            {
                SuspendMonitorThread(false, "Validate Firmware");

                Log(LogStatus.Exception, "UpdateFpga", e);

                throw;
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.ValidateFPGAImage()");
        }

        public void QueryTemperature(out double temp)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.QueryTemperature()");

            _tempSensor.QueryTemperature(out temp);

            Log(LogStatus.ApiExit, "ICIUChannelCard.QueryTemperature() : {0}", temp);
        }

        // Common cross-channel settings

        internal void CommonChannelChannelsConfigure(ICIUChannel proposed)
        {
            // Only applies to DUT-IF configuration
            
            if (Channels != null)
            {
                if (Channels != null)
                {
                    // Compares the proposed channel with the first channel of its own type whose
                    // RF paths are already on. Only DUT-IF pairs are checked, so an RRH proposal
                    // always passes, and with no RF-enabled peer nothing is compared.
                    var rfEnabled = Channels.Where(x => x.Type == proposed.Type && x.RFPathsEnabled);

                    if (rfEnabled != null && rfEnabled.Count() > 0)
                    {
                        if (ChannelInterfaceType.DutIf == proposed.Type)
                        {
                            if (!((CIUDUTIFChannel)(rfEnabled.First())).AreRFSettingsCompatible((CIUDUTIFChannel)proposed))
                            {
                                Log(LogStatus.Exception, "Can't configure RF paths - incompatible with existing channel!");
                                throw new CIUException("Can't configure RF paths - incompatible with existing channel!");
                            }
                        }
                    }
                }
            }
            else
            {
                Log(LogStatus.Exception, "Successful enumeration should have completed first!");
                throw new CIUException("Successful enumeration should have completed first!");
            }
        }

        /// <summary>
        /// Hands out the same storage instance that the DUT-IF channels received during
        /// construction.
        /// </summary>
        public void GetCalibrationStorage(out ICIUCalibrationStorageEx calibration)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.GetCalibrationStorage()");

            calibration = _calibrationStorage;

            Log(LogStatus.ApiExit, "ICIUChannelCard.GetCalibrationStorage()");
        }

        public event CIULOSignalStatus LOSignalStatusAlert;

        /// <summary>
        /// A NaN value switches a threshold off and clears its alarm. A new numeric value replaces
        /// the threshold and clears a latched alarm so the next poll judges it afresh, while
        /// passing the current value keeps the alarm. manualReset covers both thresholds from the
        /// next poll. Example: lower latched at 0.5; calling with 0.5 keeps it latched, calling
        /// with 0.4 clears it.
        /// </summary>
        public void ConfigureLOSignalMonitoring(double minimumThreshold = Double.NaN, double maximumThreshold = Double.NaN, bool manualReset = true)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.ConfigureLOSignalMonitoring({0}, {1}, {2})", minimumThreshold, maximumThreshold, manualReset);

            // Store in internal variables - even if thresholds are NaN for query access

            _loAlertManualReset = manualReset;

            // Lower threshold

            if (!double.IsNaN(minimumThreshold))
            {
                if (_loMonitorLowerThreshold != minimumThreshold)
                {
                    _loMonitorLowerThreshold = minimumThreshold;

                    if (_loLowerThresholdAlarmed)
                    {
                        Log(LogStatus.Info, "Lower LO limit alarm reset during configuration");
                        _loLowerThresholdAlarmed = false;
                    }
                }
            }
            else
            {
                _loMonitorLowerThreshold = double.NaN;
                _loLowerThresholdAlarmed = false;
            }

            // Upper threshold

            if (!double.IsNaN(maximumThreshold))
            {
                if (_loMonitorUpperThreshold != maximumThreshold)
                {
                    _loMonitorUpperThreshold = maximumThreshold;

                    if (_loUpperThresholdAlarmed)
                    {
                        Log(LogStatus.Info, "Upper LO limit alarm reset during configuration");
                        _loUpperThresholdAlarmed = false;
                    }
                }
            }
            else
            {
                _loMonitorUpperThreshold = double.NaN;
                _loUpperThresholdAlarmed = false;
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.ConfigureLOSignalMonitoring()");
        }

        /// <summary>
        /// Clears one latched alarm so the next poll can raise it again if the level is still out
        /// of range. Any other event type throws ArgumentException. With manual reset on, this and
        /// reconfiguration are the only ways to clear the flags.
        /// </summary>
        public void ResetAlert(CIULOSignalEvent.EventType resetEvent)
        {
            Log(LogStatus.ApiEnter, "ICIUChannelCard.ResetAlert()");

            switch (resetEvent)
            {
                case CIULOSignalEvent.EventType.BelowThreshold:
                    if (_loLowerThresholdAlarmed)
                    {
                        Log(LogStatus.Info, "Lower LO limit alarm reset");
                        _loLowerThresholdAlarmed = false;
                    }
                    break;
                case CIULOSignalEvent.EventType.AboveThreshold:
                    if (_loUpperThresholdAlarmed)
                    {
                        Log(LogStatus.Info, "Upper LO limit alarm reset");
                        _loUpperThresholdAlarmed = false;
                    }
                    break;
                default:
                    Log(LogStatus.Exception, "Invalid resetEvent type {0}", resetEvent);
                    throw new ArgumentException("Invalid reset event type!");
            }

            Log(LogStatus.ApiExit, "ICIUChannelCard.ResetAlert()");
        }

        /// <summary>
        /// Returns the firmware's count on every call. The property is overwritten, with a warning,
        /// only when the count is non-zero and differs from the stored one, so a zero reply leaves
        /// the stored value as it was. A SCPI failure throws CIUException.
        /// </summary>
        internal uint QueryCommsRetries()
        {
            uint value;

            CIUVisaClient.ScpiErrorCodes scpiError;

            if ((scpiError = ChannelCardInstance.Query(":RETRIES?", out value)) == CIUVisaClient.ScpiErrorCodes.NoError)
            {
                // Log cases where retries are occurring (start debug...!)

                if (value != 0 && FirmwareCommunicationsRetries != value)
                {
                    FirmwareCommunicationsRetries = value;
                    Log(LogStatus.Warning, $"Channel Card {BoardId} indicates that {value} retries of communcation link have occured.");
                }
            }
            else
            {
                Log(LogStatus.Exception, $"Failed to query Channel Card comms retries {scpiError}");
                throw new CIUException($"Failed to query Channel Card comms retries {scpiError}");
            }

            return value;
        }

        public uint FirmwareCommunicationsRetries
        {
            get;
            private set;
        }


        /// <summary>
        /// Disposes the monitor thread before the sensors that its routine reads. Each sensor is
        /// then disposed and nulled, and the VISA client is removed last. The null checks cover
        /// sensors that were never created.
        /// </summary>
        public void Dispose()
        {
            _serviceThread.Dispose();

            if (_hotSwapA != null)
            {
                _hotSwapA.Dispose();
                _hotSwapA = null;
            }

            if (_hotSwapB != null)
            {
                _hotSwapB.Dispose();
                _hotSwapB = null;
            }

            if (_tempSensor != null)
            {
                _tempSensor.Dispose();
                _tempSensor = null;
            }

            if (ChannelCardInstance != null)
            {
                Parent.VisaClientManagement.RemoveClient(ChannelCardInstance);
                ChannelCardInstance = null;
            }
        }
        #endregion
    }
}
