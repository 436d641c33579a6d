using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CIUStandIn;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.UXM.Platform.CIU;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CIU.Tests
{
    /// <summary>
    /// Starts stand-in units (each on its own loopback address) and drivers that log to a
    /// temporary folder.
    /// </summary>
    internal static class Rig
    {
        // a loopback subnet of its own for each test process, so that test runs can overlap
        private static readonly string _subnet = string.Format("127.{0}.{1}.", new Random().Next(1, 255), new Random().Next(0, 255));
        private static int _next = 1;

        public static IPAddress NextAddress()
        {
            return IPAddress.Parse(_subnet + Interlocked.Increment(ref _next));
        }

        public static Unit StartUnit(Action<Unit> configure = null)
        {
            var unit = new Unit(NextAddress());
            configure?.Invoke(unit);
            unit.Start();
            return unit;
        }

        public static CIUDriver NewDriver(params LoggingOptions[] options)
        {
            CIUDriver.LogDirectory = Path.Combine(Path.GetTempPath(), "ciu-tests-" + Guid.NewGuid().ToString("N"));
            return new CIUDriver("tests", options);
        }

        /// <summary>
        /// A unit with channel card 1 and a legacy LO card in slot 1.
        /// </summary>
        public static Unit StartCardWithLegacyLo()
        {
            return StartUnit(u =>
            {
                u.LoSlots[0].Kind = LoSlotKind.Legacy;
                u.FitChannelCard(1);
            });
        }

        /// <summary>
        /// Enumerates and gives the card; with an LO, slot 1 is configured for PLDRO and handed to
        /// the card.
        /// </summary>
        public static ICIUChannelCard CardWithPldroLo(CIUDriver driver, Unit unit, bool withLo = true, uint pollMilliseconds = 0)
        {
            var ciu = driver.CreateInstance(unit.Address);
            ciu.ChannelCardPollFrequencyMilliseconds = pollMilliseconds;
            ciu.EnumerateHardware();
            var card = ciu.ChannelCards.Single();
            if (withLo)
            {
                var lo = ciu.LoCards.Single();
                lo.Configure(LoOscillator.PLDRO, 13500);
                card.SetLoOptions(ref lo);
            }
            return card;
        }

        /// <summary>
        /// Waits up to the timeout for a condition that another thread makes true.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMilliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// An LO the caller brings (AddUserDefinedLO).
    /// </summary>
    internal class UserLo : ICIULoCard
    {
        public event CIULOClockStatusEventHandler ClockStatusChanged { add { } remove { } }

        public bool Configured { get; private set; }
        public LoOscillator SelectedLO { get; private set; }
        public uint FrequencyMHz { get; private set; }
        public ulong FrequencyHz { get { return FrequencyMHz * 1000000UL; } }
        public LoCard Data { get; } = new LoCard(3, 1);
        public string Serial { get { return "USER0001"; } }
        public string PartNumber { get { return "USER"; } }
        public string FWRevision { get { return "1.0"; } }
        public bool ClockLocked { get { return Configured; } }
        public string Address { get { return "user"; } }
        public LoOscillator[] SupportedLO { get; } = { LoOscillator.SYNTH };

        public void Configure(LoOscillator oscillator, uint loFrequencyMHz)
        {
            SelectedLO = oscillator;
            FrequencyMHz = loFrequencyMHz;
            Configured = oscillator != LoOscillator.NONE;
        }

        public uint GetLOMinimumFrequencyMHz(LoOscillator oscillator) { return 1000; }
        public uint GetLOMaximumFrequencyMHz(LoOscillator oscillator) { return 6000; }
        public ulong GetLOMinimumFrequencyHz(LoOscillator oscillator) { return 1000000000UL; }
        public ulong GetLOMaximumFrequencyHz(LoOscillator oscillator) { return 6000000000UL; }

        public void GetFrequencyPlanInformation(uint requiredRfMHz, out IFrequencyPlan plan)
        {
            plan = null;
        }

        public void Dispose()
        {
        }
    }
}
