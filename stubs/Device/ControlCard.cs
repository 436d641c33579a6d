// Stands in for the unit's controller: the control session (hislipHWCTRLSTAT) and its registers.
namespace CIUStandIn
{
    using System.Collections.Generic;

    /// <summary>
    /// The controller's registers, by offset from its base (see DEVICE.md "Control session").
    /// </summary>
    public class ControlCard
    {
        public const uint Status = 0x00, Hdmi1In = 0x04, Hdmi2In = 0x08, BncConfig = 0x0C, ChannelCard1Trigger = 0x10,
            Hdmi1Config = 0x20, Hdmi2Config = 0x24, LoCard1 = 0x28, LoCard2 = 0x2C, HouseKeeping = 0x30;
        private readonly Unit _unit;
        private readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>();

        internal ControlCard(Unit unit)
        {
            _unit = unit;
        }

        /// <summary>
        /// BNC input lines (status bits 0-3).
        /// </summary>
        public uint BncInputs { get; set; }

        /// <summary>
        /// BNC connectors 1 and 2 joined by a cable: each one's input sees the level the other
        /// drives as an output.
        /// </summary>
        public bool BncLoopback { get; set; }

        public bool FanAlert { get; set; }

        public bool TemperatureAlert { get; set; }

        /// <summary>
        /// HDMI 1/2 input lines (bit n = line n).
        /// </summary>
        public uint[] HdmiInputs { get; } = new uint[2];

        /// <summary>
        /// What the driver reads at an offset: status and inputs are live, the rest read back.
        /// </summary>
        public uint Read(uint offset)
        {
            switch (offset)
            {
                case Status:
                    return BncLevels() | (FanAlert ? 1u << 24 : 0) | (TemperatureAlert ? 1u << 25 : 0)
                        | _unit.LoStatusBits() | _unit.ChannelCardStatusBits();
                case Hdmi1In:
                    return HdmiInputs[0];
                case Hdmi2In:
                    return HdmiInputs[1];
                default:
                    return _registers.TryGetValue(offset, out uint value) ? value : 0;
            }
        }

        /// <summary>
        /// Status bits 0-3: the input lines, with the cabled partner's output level when looped back.
        /// </summary>
        private uint BncLevels()
        {
            uint config = Read(BncConfig);
            uint driven = (config & 1) != 0 ? (config >> 16) & (config >> 8) & 0xF : 0;
            return (BncInputs & 0xF) | (BncLoopback ? (driven & 1) << 1 | (driven >> 1) & 1 : 0);
        }

        public void Write(uint offset, uint value)
        {
            _registers[offset] = value;
            _unit.ControlWritten(offset, value);
        }

        /// <summary>
        /// Back to power-on values.
        /// </summary>
        public void Reset()
        {
            _registers.Clear();
        }
    }

    internal class ControlSession : Session
    {
        public ControlSession(Unit unit) : base(unit, "HWCTRLSTAT", 0x41000000, 0x1000)
        {
        }

        protected override string Identity()
        {
            return string.Join(",", Unit.Manufacturer, Unit.Model, "hislipHWCTRLSTAT", Unit.Serial, Unit.Revision);
        }

        protected override string Command(string verb, string[] args, byte[] block)
        {
            switch (verb)
            {
                case ":MEM:RD?":
                    return Value(Unit.Control.Read(Number(args[0])));
                case ":MEM:WR?":
                    Unit.Control.Write(Number(args[0]), Number(args[2]));
                    return "0";
                default:
                    return null;
            }
        }
    }

    public partial class Unit
    {
        internal void ControlWritten(uint offset, uint value)
        {
            LoControlWritten(offset, value);
            HouseKeepingWritten(offset, value);
        }

        /// <summary>
        /// A write to LOCARD1/2 (LO power and switches).
        /// </summary>
        partial void LoControlWritten(uint offset, uint value);

        /// <summary>
        /// A write to the housekeeping register (supply inhibit power-cycles the unit).
        /// </summary>
        partial void HouseKeepingWritten(uint offset, uint value);
    }
}
