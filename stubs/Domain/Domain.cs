// Stands in for the shared domain library, which is not available here: only the members the driver uses.
namespace Keysight.InstrumentServices.Common.Domain
{
    /// <summary>
    /// Channel of a channel card. RRH_1/RRH_2 hold the values of A/B; with A and B between them
    /// the values format as "A" and "B".
    /// </summary>
    public enum Channel
    {
        RRH_1 = 0,
        A = 0,
        B = 1,
        RRH_2 = 1
    }

    /// <summary>
    /// An LO card: its id and the channel of the card it stands for.
    /// </summary>
    public class LoCard
    {
        public LoCard(int id, int channel)
        {
            Id = id;
            Channel = channel;
        }

        public int Id { get; }

        public int Channel { get; }
    }
}
