// Stands in for the unit's legacy LO cards: the hislipLOCARD session and their status bits.
namespace CIUStandIn
{
    public partial class Unit
    {
        /// <summary>
        /// Status bits of the LO slots (presence 16/20, locks 17/18 and 21/22, switch 9/13).
        /// </summary>
        internal uint LoStatusBits()
        {
            return 0;
        }
    }

    internal class LegacyLoSession : Session
    {
        public LegacyLoSession(Unit unit) : base(unit, "LOCARD", 0, 0x1000)
        {
        }

        protected override bool Open(int board)
        {
            return false;
        }

        protected override string Identity()
        {
            return null;
        }

        protected override string Command(string verb, string[] args, byte[] block)
        {
            return null;
        }
    }
}
