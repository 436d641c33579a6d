// Stands in for the unit's DDS LO sources and LO distribution modules: the hislipDDSLO session.
namespace CIUStandIn
{
    internal class DdsSession : Session
    {
        public DdsSession(Unit unit) : base(unit, "DDSLO", 0, 0x1000000)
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
