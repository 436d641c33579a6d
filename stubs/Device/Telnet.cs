// Stands in for the unit's telnet shell (port 23): login and the few commands the driver runs.
namespace CIUStandIn
{
    using System.Net.Sockets;

    public partial class Unit
    {
        private void ServeTelnet(TcpClient client)
        {
        }
    }
}
