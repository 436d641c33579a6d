// Connects to a unit, lists its cards and sets a BNC trigger and reads it back (BNC 1 cabled to BNC 2).
namespace CIUExample
{
    using System;
    using System.Net;
    using Keysight.UXM.Platform.CIU;

    public static class Program
    {
        /// <summary>
        /// Returns 2 when no address argument is given and 0 after a full run; errors from the unit
        /// or from parsing the address propagate as exceptions.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example <unit address>");
                return 2;
            }

            // The nested using blocks dispose the unit first and the driver last, even when a call
            // inside throws.
            using (var driver = new CIUDriver("example", LoggingOptions.LogToConsole))
            using (ICIUManagement unit = driver.CreateInstance(IPAddress.Parse(args[0])))
            {
                unit.EnumerateHardware();
                Console.WriteLine("Serial: {0}", unit.Serial);
                Console.WriteLine("FWRevision: {0}", unit.FWRevision);
                // A null card list falls back to an empty array so the loop simply runs zero
                // times; the count line does the same with ?. and ?? giving 0.
                foreach (ICIUChannelCard card in unit.ChannelCards ?? new ICIUChannelCard[0])
                {
                    Console.WriteLine("Channel card {0}: {1}", card.BoardId, card.Serial);
                }
                foreach (ICIULoCard card in unit.LoCards ?? new ICIULoCard[0])
                {
                    Console.WriteLine("LO card {0}/{1}: {2} {3}", card.Data.Id, card.Data.Channel, card.PartNumber, card.Serial);
                }
                Console.WriteLine("Cards found: {0} channel, {1} LO", unit.ChannelCards?.Length ?? 0, unit.LoCards?.Length ?? 0);

                // BNC 1 drives, BNC 2 (joined to it by a cable) reads the level back
                unit.EnableBncTriggers(true);
                unit.ConfigureBncTrigger(BncTrigger.Trigger1, TriggerDirection.Output);
                unit.ConfigureBncTrigger(BncTrigger.Trigger2, TriggerDirection.Input);
                // The output is driven high and then low, so a read-back of True followed by False
                // shows that both levels pass through the cable.
                foreach (bool level in new[] { true, false })
                {
                    unit.SetBncTrigger(BncTrigger.Trigger1, level);
                    Console.WriteLine("BNC trigger 1 set {0}, read back on BNC trigger 2: {1}", level, unit.QueryBncTrigger(BncTrigger.Trigger2));
                }
            }
            return 0;
        }
    }
}
