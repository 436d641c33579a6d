// Stands in for the unit's channel cards: the hislipCHCARD session, one state per board.
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class Unit
    {
        private ChannelCard[] _channelCards;

        /// <summary>
        /// Channel cards 1-4 (index 0-3); null = slot empty. Fit cards with FitChannelCard.
        /// </summary>
        public ChannelCard[] ChannelCards
        {
            get { return _channelCards ?? (_channelCards = new ChannelCard[4]); }
        }

        /// <summary>
        /// Puts a channel card into slot 1-4 (before Start, or under Sync) and gives it.
        /// </summary>
        public ChannelCard FitChannelCard(int number)
        {
            return ChannelCards[number - 1] = new ChannelCard(this, number);
        }

        /// <summary>
        /// Status bits 28-31: channel cards 1-4 present.
        /// </summary>
        internal uint ChannelCardStatusBits()
        {
            uint bits = 0;
            for (int i = 0; i < ChannelCards.Length; i++)
            {
                if (ChannelCards[i] != null)
                {
                    bits |= 1u << (28 + i);
                }
            }
            return bits;
        }
    }

    /// <summary>
    /// One channel card: its registers (wire offsets, see DEVICE.md "Channel card session"), the
    /// three I2C controllers with their chips, the AD7888 ADC and the SPI flash.
    /// </summary>
    public partial class ChannelCard
    {
        public const uint Status = 0x08010000, Version = 0x08003000, HardwareVersion = 0x08003008,
            HotSwapModem = 0x08010004, Control = 0x08010008, Power = 0x0801000C, HeadA = 0x08010010, HeadB = 0x08010014,
            DutIfA = 0x08010018, DutIfB = 0x0801001C, FlashSpiSoftReset = 0x08000040,
            TemperatureI2c = 0x080D2000, HotSwapAI2c = 0x080E0000, HotSwapBI2c = 0x080F0000;

        private readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>();

        public ChannelCard(Unit unit, int number)
        {
            Unit = unit;
            Number = number;
            Temperature = new Ad7747();
            HotSwapA = new Tps2483(() => HeadPowered(HeadA));
            HotSwapB = new Tps2483(() => HeadPowered(HeadB));
            I2cControllers = new[]
            {
                new AxiI2cController(TemperatureI2c, Temperature),
                new AxiI2cController(HotSwapAI2c, HotSwapA),
                new AxiI2cController(HotSwapBI2c, HotSwapB),
            };
        }

        public Unit Unit { get; }

        /// <summary>
        /// Slot 1-4 (the board number of `CHCARD:OPEN? n`).
        /// </summary>
        public int Number { get; }

        public string Serial { get; set; } = "CC0000001";

        /// <summary>
        /// Firmware revision in `*IDN?` (minimum 1.1.2).
        /// </summary>
        public string Revision { get; set; } = "1.1.2";

        /// <summary>
        /// Status bit 2.
        /// </summary>
        public bool ClockLocked { get; set; } = true;

        /// <summary>
        /// Status bit 3 reads 1 when the DUT-IF module is absent.
        /// </summary>
        public bool DutIfModuleFitted { get; set; } = true;

        /// <summary>
        /// FPGA version (version register bits 23:0).
        /// </summary>
        public uint FpgaVersion { get; set; } = 0x0123;

        /// <summary>
        /// Version register bits 31:24 read 0xF0 while the fallback (golden) image runs.
        /// </summary>
        public bool RunningFallbackImage { get; set; }

        /// <summary>
        /// HW version register: version in bits 7:0, revision (a letter) in bits 23:16.
        /// </summary>
        public byte HwVersion { get; set; } = 3;

        public byte HwRevision { get; set; } = (byte)'B';

        /// <summary>
        /// `:RETRIES?`: the firmware's running count of communication retries.
        /// </summary>
        public uint Retries { get; set; }

        /// <summary>
        /// AD7888 channels 0-7 (12-bit codes); channel 0 is the LO level detector.
        /// </summary>
        public ushort[] Adc { get; } = new ushort[8];

        /// <summary>
        /// Modem GPIO lines (hot-swap/modem register bits 4-7).
        /// </summary>
        public uint ModemGpio { get; set; }

        public Ad7747 Temperature { get; }

        public Tps2483 HotSwapA { get; }

        public Tps2483 HotSwapB { get; }

        public AxiI2cController[] I2cControllers { get; }

        public FlashN25Q256A Flash { get; } = new FlashN25Q256A();

        /// <summary>
        /// What the driver reads at a wire offset.
        /// </summary>
        public uint Read(uint offset)
        {
            uint value;
            var i2c = I2cControllers.FirstOrDefault(c => c.Holds(offset));
            if (i2c != null)
            {
                value = i2c.Read(offset - i2c.Base);
            }
            else
            {
                switch (offset)
                {
                    case Status:
                        value = (uint)(Number - 1) | (ClockLocked ? 1u << 2 : 0) | (DutIfModuleFitted ? 0 : 1u << 3);
                        break;
                    case Version:
                        value = (RunningFallbackImage ? 0xF0000000u : 0x01000000u) | (FpgaVersion & 0xFFFFFF);
                        break;
                    case HardwareVersion:
                        value = HwVersion | (uint)HwRevision << 16;
                        break;
                    case HotSwapModem:
                        value = (HotSwapA.Alert ? 0 : 1u) | (Stored(HeadA) & 1) << 1
                            | (HotSwapB.Alert ? 0 : 1u << 2) | (Stored(HeadB) & 1) << 3 | (ModemGpio & 0xF) << 4;
                        break;
                    default:
                        value = Stored(offset);
                        break;
                }
            }
            Reading(offset, ref value);
            return value;
        }

        public void Write(uint offset, uint value)
        {
            var i2c = I2cControllers.FirstOrDefault(c => c.Holds(offset));
            if (i2c != null)
            {
                i2c.Write(offset - i2c.Base, value);
            }
            else
            {
                _registers[offset] = value;
            }
            Written(offset, value);
        }

        /// <summary>
        /// The value last written at an offset (0 when never written).
        /// </summary>
        public uint Stored(uint offset)
        {
            return _registers.TryGetValue(offset, out uint value) ? value : 0;
        }

        /// <summary>
        /// Back to power-on values (the flash keeps its content).
        /// </summary>
        public void Reset()
        {
            _registers.Clear();
            foreach (var i2c in I2cControllers)
            {
                i2c.Write(0x40, 0xA);
            }
        }

        /// <summary>
        /// A register read: later files may change the value the driver sees.
        /// </summary>
        partial void Reading(uint offset, ref uint value);

        /// <summary>
        /// A register write (e.g. head power, DUT-IF control).
        /// </summary>
        partial void Written(uint offset, uint value);
    }

    internal partial class ChannelCardSession : Session
    {
        public ChannelCardSession(Unit unit) : base(unit, "CHCARD", 0, 0x10000000)
        {
        }

        private ChannelCard Card { get; set; }

        protected override bool Open(int board)
        {
            Card = board >= 1 && board <= 4 ? Unit.ChannelCards[board - 1] : board == -1 ? Unit.ChannelCards.FirstOrDefault(c => c != null) : null;
            return Card != null;
        }

        protected override string Identity()
        {
            return string.Join(",", Unit.Manufacturer, Unit.Model, "hislipCHCARD", Card?.Serial ?? Unit.Serial, Card?.Revision ?? "1.1.2");
        }

        protected override string Command(string verb, string[] args, byte[] block)
        {
            if (Card == null)
            {
                return "1";
            }
            switch (verb.ToUpperInvariant())
            {
                case ":MEM:RD?":
                    return Value(Card.Read(Number(args[0])));
                case ":MEM:WR?":
                    Card.Write(Number(args[0]), Number(args[2]));
                    return "0";
                case ":FLASH:WR?":
                    Card.Flash.Transfer(Take(block, Number(args[0])));
                    return "0";
                case ":FLASH:RD?":
                    return Hex(Card.Flash.Transfer(Take(block, Number(args[0]))));
                case ":AD7888:RD?":
                    uint channel = Number(args[0]);
                    return channel < Card.Adc.Length ? Value(Card.Adc[channel] & 0xFFF) : "1";
                case ":RETRIES?":
                    return Value(Card.Retries);
                default:
                    return RrhCommand(Card, verb, args, block) ?? DutIfCommand(Card, verb, args, block);
            }
        }

        private static byte[] Take(byte[] block, uint count)
        {
            var data = new byte[count];
            Array.Copy(block ?? new byte[0], data, Math.Min(count, block?.Length ?? 0));
            return data;
        }
    }
}
