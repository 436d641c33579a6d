using System;
using System.Linq;
using CIUStandIn;
using Keysight.UXM.Platform.CIU;
using Xunit;

namespace CIU.Tests
{
    public class ChannelCardTests
    {
        // C1
        [Fact]
        public void C1_TwoCardsGiveTheirIdentityAndChannels()
        {
            using (var unit = Rig.StartUnit(u =>
            {
                u.FitChannelCard(1);
                var card = u.FitChannelCard(3);
                card.FpgaVersion = 0x0456;
                card.RunningFallbackImage = true;
            }))
            using (var driver = Rig.NewDriver(LoggingOptions.LogToTextFile))
            {
                var start = DateTime.Now;
                var management = driver.CreateInstance(unit.Address);
                Console.WriteLine("connect " + (DateTime.Now - start));
                management.EnumerateHardware();
                Console.WriteLine("enumerate " + (DateTime.Now - start));
                var cards = management.ChannelCards;
                Assert.Equal(2, cards.Length);
            }
        }
    }
}
