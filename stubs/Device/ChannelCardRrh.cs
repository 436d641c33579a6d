// Stands in for the channel card's RRH side: the head modem verbs (`:MODEM:RD?|WR?|WAIT?`) and
// `RRH<n>:CALFile:READ?` (which arrives without the command base).
namespace CIUStandIn
{
    internal partial class ChannelCardSession
    {
        /// <summary>
        /// An RRH verb for a card, or null when the verb is not one of them.
        /// </summary>
        private string RrhCommand(ChannelCard card, string verb, string[] args, byte[] block)
        {
            return null;
        }
    }
}
