// Stands in for the unit's legacy LO cards: the hislipLOCARD session and their status bits.
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A legacy LO card (Kind Legacy) or a distribution module (Kind Distribution) as the
    /// controller's status register sees it.
    /// </summary>
    public partial class LoSlot
    {
        public const uint SynthPowerBit = 1u << 0, PldroPowerBit = 1u << 1, SwitchABit = 1u << 2;

        private DateTime? _pldroPoweredAt;

        /// <summary>
        /// How long an oscillator's 12 V rail must be on before its lock bit shows.
        /// </summary>
        public TimeSpan LockDelay { get; set; } = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Identity of a legacy card (its `*IDN?` serial and revision).
        /// </summary>
        public string LegacySerial { get; set; } = "LO00000001";

        public string LegacyRevision { get; set; } = "1.0.0";

        /// <summary>
        /// Every `LOCARD:SYNTH:WR? n` the legacy card received (n = MHz above the synth minimum).
        /// </summary>
        public List<uint> SynthWrites { get; } = new List<uint>();

        /// <summary>
        /// When the synth 12 V rail last came on (null while it is off).
        /// </summary>
        public DateTime? SynthPoweredAt { get; private set; }

        /// <summary>
        /// LOCARDn as last written.
        /// </summary>
        public uint Register
        {
            get { return Unit.Control.Read(ControlCard.LoCard1 + 4 * (uint)(Number - 1)); }
        }

        public bool SynthLocked
        {
            get { return Kind == LoSlotKind.Legacy && Locked(SynthPowerBit, SynthPoweredAt); }
        }

        public bool PldroLocked
        {
            get { return Kind == LoSlotKind.Legacy && Locked(PldroPowerBit, _pldroPoweredAt); }
        }

        /// <summary>
        /// The distribution module's switch: set (LO In 2) while SWA is clear.
        /// </summary>
        public bool SwitchToLoIn2
        {
            get { return Kind == LoSlotKind.Distribution && (Register & SwitchABit) == 0; }
        }

        /// <summary>
        /// Status bits of this slot, before the shift for slot 2.
        /// </summary>
        internal uint StatusBits()
        {
            return (Kind == LoSlotKind.Legacy ? 1u << 16 : 0) | (SynthLocked ? 1u << 17 : 0) | (PldroLocked ? 1u << 18 : 0)
                | (SwitchToLoIn2 ? 1u << 9 : 0);
        }

        /// <summary>
        /// Starts an oscillator's lock timer when its 12 V rail comes on; stops it when the rail goes off.
        /// </summary>
        internal void Written(uint value)
        {
            SynthPoweredAt = (value & SynthPowerBit) == 0 ? null : SynthPoweredAt ?? DateTime.Now;
            _pldroPoweredAt = (value & PldroPowerBit) == 0 ? null : _pldroPoweredAt ?? DateTime.Now;
        }

        private bool Locked(uint powerBit, DateTime? poweredAt)
        {
            return (Register & powerBit) != 0 && poweredAt.HasValue && DateTime.Now - poweredAt.Value >= LockDelay;
        }
    }

    public partial class Unit
    {
        /// <summary>
        /// Status bits of the LO slots (presence 16/20, locks 17/18 and 21/22, switch 9/13).
        /// </summary>
        internal uint LoStatusBits()
        {
            return LoSlots[0].StatusBits() | LoSlots[1].StatusBits() << 4;
        }

        partial void LoControlWritten(uint offset, uint value)
        {
            if (offset == ControlCard.LoCard1 || offset == ControlCard.LoCard2)
            {
                LoSlots[(offset - ControlCard.LoCard1) / 4].Written(value);
            }
        }
    }

    internal class LegacyLoSession : Session
    {
        public LegacyLoSession(Unit unit) : base(unit, "LOCARD", 0, 0x1000)
        {
        }

        private LoSlot Slot { get; set; }

        protected override bool Open(int board)
        {
            Slot = board >= 1 && board <= 2 && Unit.LoSlots[board - 1].Kind == LoSlotKind.Legacy ? Unit.LoSlots[board - 1] : null;
            return Slot != null;
        }

        protected override string Identity()
        {
            return Slot == null ? null : string.Join(",", Unit.Manufacturer, Unit.Model, "hislipLOCARD", Slot.LegacySerial, Slot.LegacyRevision);
        }

        protected override string Command(string verb, string[] args, byte[] block)
        {
            if (Slot == null)
            {
                return "1";
            }
            switch (verb.ToUpperInvariant())
            {
                case ":SYNTH:WR?":
                    Slot.SynthWrites.Add(Number(args[0]));
                    return "0";
                default:
                    return "1";
            }
        }
    }
}
