// Stands in for the channel card's DUT-IF module: `:DUTIF:SPI:WR?|RD? <ch>,<word>` (step
// attenuators, AD8400, ABUS ADC, AD5734 DACs).
namespace CIUStandIn
{
    internal partial class ChannelCardSession
    {
        /// <summary>
        /// A DUT-IF verb for a card, or null when the verb is not one of them.
        /// </summary>
        private string DutIfCommand(ChannelCard card, string verb, string[] args, byte[] block)
        {
            return null;
        }
    }
}
