// Stands in for the unit's DDS LO source: the verbs of the hislipDDSLO session beyond the probe.
namespace CIUStandIn
{
    internal partial class DdsSession
    {
        private string DdsRevision()
        {
            return "1.0.2";
        }

        private uint HardwareVersion()
        {
            return 1;
        }

        private string DdsCommand(string verb, string[] args, byte[] block)
        {
            return null;
        }
    }
}
