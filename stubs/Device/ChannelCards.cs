// Stands in for the unit's channel cards: the hislipCHCARD session, one state per board.
namespace CIUStandIn
{
    public partial class Unit
    {
        /// <summary>
        /// Status bits 28-31: channel cards 1-4 present.
        /// </summary>
        internal uint ChannelCardStatusBits()
        {
            return 0;
        }
    }

    internal class ChannelCardSession : Session
    {
        public ChannelCardSession(Unit unit) : base(unit, "CHCARD", 0, 0x10000000)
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
