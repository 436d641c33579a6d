// Stands in for the unit's DDS LO source: the verbs of the hislipDDSLO session beyond the probe,
// and the card's memory map (per channel: flash command parameters, last-command status, current
// and requested blocks, Wyvern registers; the mailbox that runs LO flash commands).
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// The DDS source card's state (used when Kind is Dds).
    /// </summary>
    public partial class LoSlot
    {
        public const uint ChannelA = 0x200000, ChannelB = 0x400000, LastStatus = 0x1000, ErrorCode = 0x1004,
            Current = 0x1020, Payload = 0x2000, Wyvern = 0x28000, Mailbox = 0x10000;
        public const uint Idle = 0, Busy = 1, Done = 2, Error = 3;
        private readonly Dictionary<uint, uint> _memory = new Dictionary<uint, uint>
        {
            { ChannelA + 0x1050, 0x2A },  // slug hardware id
            { ChannelA + 0x1054, 0x31 },  // slug FPGA version
            { ChannelA + 0x1058, 1 },     // flash geometry from read-id
            { 0x306000, 0x7E },           // VADJ power-disable bits 1-6
        };
        private readonly Dictionary<uint, uint> _pendingStatus = new Dictionary<uint, uint>();

        /// <summary>
        /// `*IDN?` revision of the DDS session.
        /// </summary>
        public string DdsRevision { get; set; } = "1.0.2";

        /// <summary>
        /// `:HWVER?` of a DDS source (a distribution module answers 0).
        /// </summary>
        public uint HardwareVersion { get; set; } = 3;

        /// <summary>
        /// `:FPGAVER?`.
        /// </summary>
        public uint FpgaVersion { get; set; } = 0x60;

        /// <summary>
        /// `:CALSTATe?`: 0 not calibrated, 1 calibrated, 2 unknown.
        /// </summary>
        public int CalibrationState { get; set; }

        /// <summary>
        /// `:LOCKREAD?`: the frequency reference is detected.
        /// </summary>
        public bool ReferenceLocked { get; set; } = true;

        /// <summary>
        /// `:TEMP:RD? n` for the 8 sensors, in degrees C.
        /// </summary>
        public double[] Temperatures { get; } = Enumerable.Repeat(41.5, 8).ToArray();

        /// <summary>
        /// How many `:RUNCAL?` the card received.
        /// </summary>
        public int CalibrationRuns { get; private set; }

        /// <summary>
        /// Every `:CLOCKOUT:WR?` value, in order.
        /// </summary>
        public List<uint> ClockOutWrites { get; } = new List<uint>();

        public uint SlugHardwareId
        {
            get { return ReadMemory(ChannelA + 0x1050); }
            set { _memory[ChannelA + 0x1050] = value; }
        }

        public uint SlugFpgaVersion
        {
            get { return ReadMemory(ChannelA + 0x1054); }
            set { _memory[ChannelA + 0x1054] = value; }
        }

        /// <summary>
        /// Channel 1 or 2's memory base.
        /// </summary>
        public static uint ChannelBase(uint channel)
        {
            return channel == 2 ? ChannelB : ChannelA;
        }

        /// <summary>
        /// A 32-bit word of the card's memory (0 where nothing was written). A busy last-command
        /// status reads busy once, then its result.
        /// </summary>
        public uint ReadMemory(uint address)
        {
            uint value = _memory.TryGetValue(address, out value) ? value : 0;
            if (value == Busy && _pendingStatus.TryGetValue(address, out uint result))
            {
                _memory[address] = result;
                _pendingStatus.Remove(address);
            }
            return value;
        }

        public void WriteMemory(uint address, uint value)
        {
            _memory[address] = value;
            _pendingStatus.Remove(address);
            if (address == ChannelA + Mailbox || address == ChannelB + Mailbox)
            {
                Finish(address - Mailbox, FlashCommand(address - Mailbox, value));
            }
        }

        /// <summary>
        /// A channel's block (frequency low, high, power, attenuation) at an offset from its base.
        /// </summary>
        public ulong BlockFrequencyHz(uint channel, uint offset)
        {
            uint b = ChannelBase(channel) + offset;
            return (ulong)ReadMemory(b + 4) << 32 | ReadMemory(b);
        }

        public int BlockPower(uint channel, uint offset)
        {
            return (int)ReadMemory(ChannelBase(channel) + offset + 8);
        }

        public uint BlockAttenuation(uint channel, uint offset)
        {
            return ReadMemory(ChannelBase(channel) + offset + 12);
        }

        /// <summary>
        /// A command on a channel goes busy, then done (or error with the code).
        /// </summary>
        private void Finish(uint channelBase, uint error)
        {
            _memory[channelBase + LastStatus] = Busy;
            _memory[channelBase + ErrorCode] = error;
            _pendingStatus[channelBase + LastStatus] = error == 0 ? Done : Error;
        }

        internal string DdsCommand(string verb, string[] args)
        {
            // the first argument is a channel, a sensor, a value or an address
            uint channel = args.Length > 0 ? Session.Number(args[0]) : 0;
            uint channelBase = ChannelBase(channel);
            uint offset = args.Length > 0 ? Session.Number(args[args.Length - 1]) : 0;
            switch (verb.ToUpperInvariant())
            {
                case ":FPGAVER?":
                    return Session.Value(FpgaVersion);
                case ":CALSTATE?":
                    return Session.Value(CalibrationState);
                case ":LOCKREAD?":
                    return Session.Value(ReferenceLocked ? 1 : 0);
                case ":TEMP:RD?":
                    return channel < Temperatures.Length ? "0," + Temperatures[channel].ToString(CultureInfo.InvariantCulture) : "1";
                case ":RUNCAL?":
                    CalibrationRuns++;
                    return "0";
                case ":CLOCKOUT:WR?":
                    ClockOutWrites.Add(channel);
                    return "0";
                case ":PUPRESET?":
                    Finish(ChannelA, 0);
                    Finish(ChannelB, 0);
                    return "0";
                case ":SETUP?":
                    Finish(channelBase, 0);
                    return "0";
                case ":FREQUENCY:WR?":
                    _memory[channelBase + offset] = Session.Number(args[2]);
                    _memory[channelBase + offset + 4] = Session.Number(args[1]);
                    return "0";
                case ":POWER:WR?":
                    _memory[channelBase + offset + 8] = Session.Number(args[1]);
                    return "0";
                case ":ATT:WR?":
                    _memory[channelBase + offset + 12] = Session.Number(args[1]);
                    return "0";
                case ":ACTION?":
                    for (uint i = 0; i < 16; i += 4)
                    {
                        _memory[channelBase + Current + i] = ReadMemory(channelBase + offset + i);
                    }
                    return "0";
                case ":READ?":
                    return Session.Value(ReadMemory(channel));
                case ":WRITE?":
                    WriteMemory(channel, Session.Number(args[1]));
                    return "0";
                default:
                    return null;
            }
        }
    }

    internal partial class DdsSession
    {
        private string DdsRevision()
        {
            return Slot?.DdsRevision ?? "1.0.2";
        }

        private uint HardwareVersion()
        {
            return Slot.HardwareVersion;
        }

        private string DdsCommand(string verb, string[] args, byte[] block)
        {
            return Slot.DdsCommand(verb, args);
        }
    }
}
