// Stands in for the channel card's DUT-IF module: `:DUTIF:SPI:WR?|RD? <ch>,<word>` (step
// attenuators, AD8400, ABUS ADC, AD5734 DACs).
namespace CIUStandIn
{
    using System.Collections.Generic;

    public partial class ChannelCard
    {
        private DutIfChannel[] _dutIf;

        /// <summary>
        /// The DUT-IF module's parts of channel A (index 0) and channel B (index 1), behind
        /// `:DUTIF:SPI:WR?|RD? <ch>,<word>` (ch 0 = A). Answered only while DutIfModuleFitted.
        /// </summary>
        public DutIfChannel[] DutIf
        {
            get { return _dutIf ?? (_dutIf = new[] { new DutIfChannel(this, DutIfA), new DutIfChannel(this, DutIfB) }); }
        }
    }

    /// <summary>
    /// One channel of the DUT-IF module. The SPI word: bit 31 read, 30:29 device, 28:27 slave,
    /// 23:0 data. Device 0 slaves 0/1: IF step attenuators (IFVATT1UC, IFVATT4DC); device 1
    /// slave 0: AD8400; device 1 slave 1: ABUS ADC; device 2 slaves 0-2: AD5734 DACs.
    /// </summary>
    public class DutIfChannel
    {
        /// <summary>
        /// The ABUS measurements by mux position: entry 2 * (mux - 1) is the up-converter side
        /// (DUT-IF register bit 4), the next one the down-converter side (bit 5).
        /// </summary>
        public static readonly string[] AbusMeasurementNames =
        {
            "LO_DET_UC", "LO_DET_DC", "UC_DET", "DC_DET", "LOOPBACK_DET", "TEMP_SENSE",
            "ABUS_P3V3_UC_IF", "ABUS_P6V0_DC_IF", "ABUS_P6V0_UC_IF", "ABUS_P3V3_DC_RF",
            "ABUS_P3V3_UC_RF", "ABUS_N2V5_DC_RF", "ABUS_N2V5_UC_RF", "ABUS_P3V3_DC_IF",
            "ABUS_P3V3_LOOPBACK", "ABUS_P5V0", "ABUS_P3V3_AMP1CLO", "ABUS_N4V0", "ABUS_P3V3_LO",
            "ABUS_P8V0", "ABUS_N4V0_LO", "ABUS_P3V3", "ABUS_VD_AMP2CLO", "ABUS_VD_AMP1DC",
            "ABUS_VG2_AMP2CLO", "ABUS_VD_AMP2DC", "ABUS_VD_AMP3CLO", "ABUS_VD_AMP4UC",
            "ABUS_VG2_AMP3CLO", "ABUS_P7V1", "ABUS_VD_AMP3UC", "ABUS_P5V6_LO",
        };

        private readonly ChannelCard _card;
        private readonly uint _controlRegister;

        public DutIfChannel(ChannelCard card, uint controlRegister)
        {
            _card = card;
            _controlRegister = controlRegister;
            foreach (var name in AbusMeasurementNames)
            {
                AbusCodes[name] = 0;
            }
            // a healthy module: the AMP3 up-converter drain at 3.3 V (the driver wants 3.26 V)
            AbusCodes["ABUS_VD_AMP3UC"] = AbusCode(3.3);
        }

        /// <summary>
        /// What each IF step attenuator (slave 0 IFVATT1UC, slave 1 IFVATT4DC) last received.
        /// </summary>
        public uint[] StepAttenuators { get; } = new uint[2];

        /// <summary>
        /// What the AD8400 last received.
        /// </summary>
        public uint Ad8400 { get; set; }

        /// <summary>
        /// The AD5734 DACs (slaves 0-2).
        /// </summary>
        public Ad5734[] Dacs { get; } = { new Ad5734(), new Ad5734(), new Ad5734() };

        /// <summary>
        /// The 16-bit ABUS ADC code (5 V full scale) of each measurement (AbusMeasurementNames).
        /// </summary>
        public Dictionary<string, ushort> AbusCodes { get; } = new Dictionary<string, ushort>();

        /// <summary>
        /// The measurement the channel's DUT-IF register selects (mux bits 9:6, up-converter
        /// bit 4, down-converter bit 5), or null when neither or both sides are enabled.
        /// </summary>
        public string AbusSelection
        {
            get
            {
                uint register = _card.Stored(_controlRegister);
                bool up = (register >> 4 & 1) != 0, down = (register >> 5 & 1) != 0;
                return up == down ? null : AbusMeasurementNames[2 * (register >> 6 & 0xF) + (up ? 0 : 1)];
            }
        }

        /// <summary>
        /// The ADC code of a voltage (0-5 V).
        /// </summary>
        public static ushort AbusCode(double volts)
        {
            return (ushort)System.Math.Round(volts / 5.0 * 0xFFFF);
        }

        /// <summary>
        /// One SPI transfer: what the addressed part clocks out.
        /// </summary>
        public uint Transfer(uint word)
        {
            uint device = word >> 29 & 3, slave = word >> 27 & 3, data = word & 0xFFFFFF;
            switch (device)
            {
                case 0:
                    if (slave < 2)
                    {
                        StepAttenuators[slave] = data;
                    }
                    return 0;
                case 1:
                    if (slave == 0)
                    {
                        Ad8400 = data;
                        return 0;
                    }
                    string selection = AbusSelection;
                    return slave == 1 && selection != null ? AbusCodes[selection] : 0u;
                case 2:
                    return slave < 3 ? Dacs[slave].Transfer(data) : 0;
                default:
                    return 0;
            }
        }
    }

    /// <summary>
    /// AD5734: 24-bit words, bit 23 read, 21:19 register (0 DAC, 1 output range, 2 power control,
    /// 3 control), 18:16 DAC channel (4 = all), 15:0 data. A read's result comes out on the next
    /// transfer.
    /// </summary>
    public class Ad5734
    {
        private uint _output;

        /// <summary>
        /// DAC registers A-D as written (the 14-bit code in bits 15:2).
        /// </summary>
        public ushort[] Dac { get; } = new ushort[4];

        public ushort[] OutputRange { get; } = new ushort[4];

        /// <summary>
        /// Power control register (bits 3:0 power up DAC A-D).
        /// </summary>
        public ushort PowerControl { get; set; }

        public ushort Control { get; set; }

        public uint Transfer(uint data)
        {
            uint output = _output;
            _output = 0;
            bool read = (data >> 23 & 1) != 0;
            uint register = data >> 19 & 7, channel = data >> 16 & 7;
            ushort value = (ushort)data;
            switch (register)
            {
                case 0:
                case 1:
                    ushort[] bank = register == 0 ? Dac : OutputRange;
                    if (read)
                    {
                        _output = channel < 4 ? bank[channel] : 0u;
                    }
                    else
                    {
                        for (uint n = 0; n < 4; n++)
                        {
                            if (channel == n || channel == 4)
                            {
                                bank[n] = register == 0 ? value : (ushort)(value & 7);
                            }
                        }
                    }
                    break;
                case 2:
                    if (read)
                    {
                        _output = PowerControl;
                    }
                    else
                    {
                        PowerControl = (ushort)(value & 0xF);
                    }
                    break;
                case 3:
                    if (read)
                    {
                        _output = Control;
                    }
                    else if (channel != 0)
                    {
                        // channel 0 is the no-operation word
                        Control = (ushort)(value & 0xF);
                    }
                    break;
            }
            return output;
        }
    }

    internal partial class ChannelCardSession
    {
        /// <summary>
        /// A DUT-IF verb for a card, or null when the verb is not one of them.
        /// </summary>
        private string DutIfCommand(ChannelCard card, string verb, string[] args, byte[] block)
        {
            string upper = verb.ToUpperInvariant();
            if (upper != ":DUTIF:SPI:WR?" && upper != ":DUTIF:SPI:RD?")
            {
                return null;
            }
            if (!card.DutIfModuleFitted || args.Length < 2 || Number(args[0]) > 1)
            {
                return "1";
            }
            uint response = card.DutIf[Number(args[0])].Transfer(Number(args[1]));
            return upper == ":DUTIF:SPI:WR?" ? "0" : Value(response);
        }
    }
}
