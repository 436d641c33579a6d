// Stands in for the unit's LO slots as the hislipDDSLO session sees them: an empty slot, an LO
// distribution module or a DDS LO source, each with its identity EEPROM.
namespace CIUStandIn
{
    using System;
    using System.Linq;

    public enum LoSlotKind
    {
        Empty,
        Legacy,
        Distribution,
        Dds
    }

    /// <summary>
    /// What sits in an LO slot (1 or 2).
    /// </summary>
    public partial class LoSlot
    {
        public LoSlot(Unit unit, int number)
        {
            Unit = unit;
            Number = number;
        }

        public Unit Unit { get; }

        public int Number { get; }

        public LoSlotKind Kind { get; set; }

        /// <summary>
        /// Identity EEPROM: part at 0, serial at 16, revision at 32; erased bytes are 0xFF.
        /// </summary>
        public byte[] Eeprom { get; } = Enumerable.Repeat((byte)0xFF, 128).ToArray();

        /// <summary>
        /// LOCARDn: EEPROM access (bit 17) with the SPI mux (bit 16) on the host side.
        /// </summary>
        public bool EepromReachable
        {
            get
            {
                uint register = Unit.Control.Read(ControlCard.LoCard1 + 4 * (uint)(Number - 1));
                return (register & (1u << 17)) != 0 && (register & (1u << 16)) == 0;
            }
        }

        /// <summary>
        /// Writes text into an EEPROM field (16 bytes at offset), the rest left as padding.
        /// </summary>
        public void SetEepromField(int offset, string text)
        {
            for (int i = 0; i < 16; i++)
            {
                Eeprom[offset + i] = i < text.Length ? (byte)text[i] : (byte)0xFF;
            }
        }
    }

    public partial class Unit
    {
        private LoSlot[] _loSlots;

        public LoSlot[] LoSlots
        {
            get { return _loSlots ?? (_loSlots = new[] { new LoSlot(this, 1), new LoSlot(this, 2) }); }
        }
    }

    internal partial class DdsSession : Session
    {
        public DdsSession(Unit unit) : base(unit, "DDSLO", 0, 0x1000000)
        {
        }

        private LoSlot Slot { get; set; }

        protected override bool Open(int board)
        {
            Slot = board >= 1 && board <= 2 ? Unit.LoSlots[board - 1] : null;
            return Slot != null && (Slot.Kind == LoSlotKind.Dds || Slot.Kind == LoSlotKind.Distribution);
        }

        protected override string Identity()
        {
            return string.Join(",", Unit.Manufacturer, Unit.Model, "hislipDDSLO", Unit.Serial, DdsRevision());
        }

        protected override string Command(string verb, string[] args, byte[] block)
        {
            if (Slot == null)
            {
                return "1";
            }
            switch (verb)
            {
                case ":HWVER?":
                    return Value(Slot.Kind == LoSlotKind.Dds ? HardwareVersion() : 0);
                case ":EEPROM:RD?":
                    if (!Slot.EepromReachable)
                    {
                        return "1";
                    }
                    byte[] data = new byte[Number(args[1])];
                    Array.Copy(Slot.Eeprom, Number(args[0]), data, 0, data.Length);
                    return Hex(data);
                case ":EEPROM:WR?":
                    if (!Slot.EepromReachable)
                    {
                        return "1";
                    }
                    Array.Copy(block, 0, Slot.Eeprom, Number(args[0]), block.Length);
                    return "0";
                default:
                    return Slot.Kind == LoSlotKind.Dds ? DdsCommand(verb, args, block) : "1";
            }
        }
    }
}
