using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CIUStandIn;
using Keysight.UXM.Platform.CIU;
using Xunit;
using Domain = Keysight.InstrumentServices.Common.Domain;

namespace CIU.Tests
{
    /// <summary>
    /// RRH channel jobs (R1-R4), the card monitor's RRH events (C6) and the head readings of the
    /// diagnostics (D10), through a fitted card's RRH channels with a legacy LO in slot 1.
    /// </summary>
    public class RrhTests
    {
        /// <summary>
        /// Picks the card's one RRH channel with the given id. Single throws if the card lists none
        /// or more than one, so a change in how channels are listed fails here first.
        /// </summary>
        private static ICIURRHChannel Rrh(ICIUChannelCard card, Domain.Channel id)
        {
            return card.Channels.OfType<ICIURRHChannel>().Single(c => c.Id == id);
        }

        private static uint Stored(Unit unit, uint offset)
        {
            lock (unit.Sync)
            {
                return unit.ChannelCards[0].Stored(offset);
            }
        }

        // R1
        [Fact]
        public void R1_PowerUpSetsTheHeadBitsAndPowerDownClearsThem()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                var card = ciu.ChannelCards.Single();
                var rrh = Rrh(card, Domain.Channel.B);
                // Slot 1's LO has not been handed to the card yet, so power-up is refused and head
                // B's register stays zero.
                Assert.Throws<CIUException>(() => rrh.PowerUp());
                Assert.Equal(0u, Stored(unit, ChannelCard.HeadB));

                var lo = ciu.LoCards.Single();
                lo.Configure(LoOscillator.PLDRO, 13500);
                // SetLoOptions takes the LO by ref. Power-up only succeeds once a configured LO
                // has been handed over.
                card.SetLoOptions(ref lo);
                rrh.PowerUp();
                rrh.ConfigureRFPaths(true);

                // 0x13 is bits 0, 1 and 4.
                Assert.Equal(0x13u, Stored(unit, ChannelCard.HeadB));  // power, out of reset, RF clock
                Assert.True(rrh.PowerApplied);
                Assert.True(rrh.CurrentSink());
                Assert.True(rrh.RFPathsEnabled);
                Assert.Equal(1u << 1, Stored(unit, ChannelCard.Control) & 1u << 1);  // SW9B
                Assert.Equal(1u, Stored(unit, ChannelCard.Power) & 1);  // modem supply
                // The DUT IF channel on the same card is expected to refuse power and stay
                // unpowered while head B is powered.
                var dutIf = card.Channels.OfType<ICIUDUTIFChannel>().First();
                Assert.Throws<CIUException>(() => dutIf.PowerUp());
                Assert.False(dutIf.PowerApplied);

                // Power-down undoes each step of power-up: the head bits, current sink, RF paths,
                // the SW9B control bit and the modem supply bit all read back cleared.
                rrh.PowerDown();

                Assert.Equal(0u, Stored(unit, ChannelCard.HeadB));
                Assert.Equal(0, unit.ChannelCards[0].HotSwapB.AlertsRaised);  // alerts off before the power
                Assert.False(rrh.PowerApplied);
                Assert.False(rrh.CurrentSink());
                Assert.False(rrh.RFPathsEnabled);
                Assert.Equal(0u, Stored(unit, ChannelCard.Control) & 1u << 1);
                Assert.Equal(0u, Stored(unit, ChannelCard.Power) & 1);
            }
        }

        // R1: an LO that is not configured refuses power; RF paths need power.
        [Fact]
        public void R1_PowerUpNeedsAConfiguredLOAndRFPathsNeedPower()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                var card = ciu.ChannelCards.Single();
                var lo = ciu.LoCards.Single();
                card.SetLoOptions(ref lo);
                var rrh = Rrh(card, Domain.Channel.A);

                // The LO was handed over without Configure, so power-up fails with CIUException.
                // RF paths then fail with InvalidOperationException because the head has no power,
                // and head A's register stays zero.
                Assert.Throws<CIUException>(() => rrh.PowerUp());
                Assert.Throws<InvalidOperationException>(() => rrh.ConfigureRFPaths(true));
                Assert.False(rrh.PowerApplied);
                Assert.Equal(0u, Stored(unit, ChannelCard.HeadA));
            }
        }

        // R1: each channel drives its own head; the shared supplies stay on until the last RRH
        // channel powers down.
        [Fact]
        public void R1_TwoHeadsPowerApartAndShareTheSupplies()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var card = Rig.CardWithPldroLo(driver, unit);
                var a = Rrh(card, Domain.Channel.A);
                var b = Rrh(card, Domain.Channel.B);

                // Powering A down while B is up clears only head A. Head B keeps 0x13 and its
                // current sink, and bit 0 of the Power register stays set for the head still
                // running.
                a.PowerUp();
                b.PowerUp();
                a.PowerDown();

                Assert.Equal(0u, Stored(unit, ChannelCard.HeadA));
                Assert.Equal(0x13u, Stored(unit, ChannelCard.HeadB));
                Assert.True(b.CurrentSink());
                Assert.Equal(1u, Stored(unit, ChannelCard.Power) & 1);

                // Once the last RRH head is off, the shared supply bit drops to zero.
                b.PowerDown();
                Assert.Equal(0u, Stored(unit, ChannelCard.HeadB));
                Assert.Equal(0u, Stored(unit, ChannelCard.Power) & 1);
            }
        }

        // R2
        [Fact]
        public void R2_ModemRegistersWaitAndGPIO()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var card = Rig.CardWithPldroLo(driver, unit);
                var rrh = Rrh(card, Domain.Channel.B);
                var modem = unit.ChannelCards[0].Modems[1];
                // Before power-up, both modem calls throw InvalidProgramException rather than
                // CIUException.
                Assert.Throws<InvalidProgramException>(() => rrh.WriteModem(RRHModemRegisters.CC1201_FREQ2, new byte[] { 1 }, 0, 1));
                Assert.Throws<InvalidProgramException>(() => rrh.ReadModem(RRHModemRegisters.CC1201_FREQ2, 1, out byte[] _));
                Assert.False(rrh.ModemWait(true, 100));    // an unpowered head's modem answers nothing

                rrh.PowerUp();
                // Offset 1 with count 3 skips the first byte, so 0x6C, 0x00, 0x80 reach head B's
                // modem (Modems[1]). Head A's modem (Modems[0]) stays empty.
                rrh.WriteModem(RRHModemRegisters.CC1201_FREQ2, new byte[] { 0x11, 0x6C, 0x00, 0x80 }, 1, 3);
                rrh.ReadModem(RRHModemRegisters.CC1201_FREQ2, 3, out byte[] data);
                // The first wait is asserted true and, after WaitAnswer is set to 1, the second
                // false. The modem records each wait's direction and timeout in order: true/250,
                // then false/100.
                bool rxDone = rrh.ModemWait(true, 250);
                lock (unit.Sync)
                {
                    modem.WaitAnswer = 1;
                    // 0x9 sets bits 0 and 3; the assertions expect head B to read 2 and head A to
                    // read 1.
                    unit.ChannelCards[0].ModemGpio = 0x9;   // head A GPIO0, head B GPIO2
                }
                bool txDone = rrh.ModemWait(false, 100);

                Assert.Equal(new byte[] { 0x6C, 0x00, 0x80 }, data);
                Assert.Equal(new byte[] { 0x6C, 0x00, 0x80 }, modem.Read(RRHModemRegisters.CC1201_FREQ2, 3));
                Assert.Empty(unit.ChannelCards[0].Modems[0].Registers);
                Assert.True(rxDone);
                Assert.False(txDone);
                Assert.Equal(new[] { Tuple.Create(true, 250), Tuple.Create(false, 100) }, modem.Waits);
                Assert.Equal(2, rrh.QueryModemGPIO());
                Assert.Equal(1, Rrh(card, Domain.Channel.A).QueryModemGPIO());
            }
        }

        // R3
        [Fact]
        public void R3_AmplitudeTriggersSetTheirHeadBits()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                // With withLo false, none of the amplitude-trigger calls below needs an LO or head
                // power.
                var rrh = Rrh(Rig.CardWithPldroLo(driver, unit, withLo: false), Domain.Channel.A);

                // As the clears below show, enabling amplitude trigger B sets bits 16 and 20, and
                // enabling control trigger A sets bits 18 and 21. Bits 19 and 6 come from
                // ConfigureAmplitudeControlTrigger(true, false, true). Configuring the control
                // trigger while it is disabled throws, both before it is enabled and after it is
                // turned off.
                rrh.EnableAmplitudeTrigger(true, ChannelCardTrigger.B, true);
                Assert.Throws<InvalidOperationException>(() => rrh.ConfigureAmplitudeControlTrigger(true, false));
                rrh.EnableAmplitudeControlTrigger(true, ChannelCardTrigger.A);
                rrh.ConfigureAmplitudeControlTrigger(true, false, true);
                Assert.Equal(1u << 16 | 1u << 20 | 1u << 18 | 1u << 19 | 1u << 6 | 1u << 21, Stored(unit, ChannelCard.HeadA));

                rrh.EnableAmplitudeTrigger(false, ChannelCardTrigger.B);
                Assert.Equal(1u << 18 | 1u << 19 | 1u << 6 | 1u << 21, Stored(unit, ChannelCard.HeadA));
                rrh.EnableAmplitudeControlTrigger(false, ChannelCardTrigger.A);
                Assert.Equal(1u << 19 | 1u << 6, Stored(unit, ChannelCard.HeadA));
                Assert.Throws<InvalidOperationException>(() => rrh.ConfigureAmplitudeControlTrigger(false, false));

                // Only B is accepted for the amplitude trigger and only A for the control trigger.
                // C and D throw ArgumentException and leave head A's bits as they were, and head B
                // is never written.
                Assert.Throws<ArgumentException>(() => rrh.EnableAmplitudeTrigger(true, ChannelCardTrigger.C));
                Assert.Throws<ArgumentException>(() => rrh.EnableAmplitudeControlTrigger(true, ChannelCardTrigger.D));
                Assert.Equal(1u << 19 | 1u << 6, Stored(unit, ChannelCard.HeadA));
                Assert.Equal(0u, Stored(unit, ChannelCard.HeadB));
            }
        }

        // R4
        [Fact]
        public void R4_HeadCalibrationCopyReachesTheUnitAndReportsItsStatus()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var rrh = Rrh(Rig.CardWithPldroLo(driver, unit), Domain.Channel.B);
                var copy = unit.ChannelCards[0].CalibrationCopies[1];
                // Without head power, the copy is refused with InvalidProgramException.
                Assert.Throws<InvalidProgramException>(() => rrh.HeadCalibrationFileReadStart(1, 0x1000, "http://host/head.cal"));

                rrh.PowerUp();
                rrh.HeadCalibrationFileReadStart(1, 0x20000, "http://host/head \"B\".cal", "9F3A");
                string started = rrh.HeadCalibrationFileReadStatus(1);
                lock (unit.Sync)
                {
                    copy.Status = "DONE, 4096 bytes";
                }

                Assert.Equal(0x20000u, copy.Offset);
                Assert.Equal("http://host/head \"B\".cal", copy.Uri);
                Assert.Equal("9F3A", copy.Checksum);
                Assert.Equal(HeadCalibrationCopy.InProgress, started);
                Assert.Equal("DONE, 4096 bytes", rrh.HeadCalibrationFileReadStatus(1));
                Assert.Null(unit.ChannelCards[0].CalibrationCopies[0].Offset);

                // A second start with no checksum sets the offset to 0 and leaves Checksum null,
                // so an omitted checksum does not carry over from the previous copy.
                rrh.HeadCalibrationFileReadStart(1, 0, "head.cal");
                Assert.Equal(0u, copy.Offset);
                Assert.Null(copy.Checksum);
            }
        }

        // C6
        [Fact]
        public void C6_MonitorReportsHeadPowerAndRaisesHotSwap()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                // A 100 ms poll starts the channel card monitor. It raises PowerInformation for a
                // powered head, and HotSwap when the shunt reading goes negative and again when it
                // returns positive.
                var rrh = Rrh(Rig.CardWithPldroLo(driver, unit, pollMilliseconds: 100), Domain.Channel.A);
                var power = new List<CIUChannelCardRRHPowerConsumptionArgs>();
                var swaps = new List<CIUHotSwapEventArgs>();
                // The monitor raises these events on its own thread, so each list is locked both
                // here and where the test reads it.
                rrh.PowerInformation += (sender, args) => { lock (power) { power.Add(args); } };
                rrh.HotSwap += (sender, args) => { lock (swaps) { swaps.Add(args); } };
                var hotSwap = unit.ChannelCards[0].HotSwapA;

                rrh.PowerUp();
                Assert.True(Rig.WaitFor(() => { lock (power) { return power.Count > 0; } }, 5000));
                var reading = power[0];
                Assert.Equal(hotSwap.BusVolts, reading.BusVoltage, 2);
                Assert.Equal(hotSwap.ShuntVolts, reading.ShuntVoltage, 5);
                Assert.Equal(hotSwap.ShuntVolts / 0.04, reading.Current, 3);
                Assert.Empty(swaps);

                lock (unit.Sync)
                {
                    hotSwap.ShuntVolts = -0.0005;   // head pulled: a small reverse current, below the 0.1 A alert limit
                }
                // -0.0005 / 0.04 gives -0.0125 A. Exactly one HotSwap event, with Swapped true, is
                // expected.
                Assert.True(Rig.WaitFor(() => { lock (swaps) { return swaps.Count == 1; } }, 5000));
                Assert.True(swaps[0].Swapped);
                Assert.Equal(-0.0005, swaps[0].ShuntVoltage, 5);
                Assert.Equal(-0.0125, swaps[0].Current, 3);

                lock (unit.Sync)
                {
                    hotSwap.ShuntVolts = 0.012;
                }
                // Going back to 0.012 V raises a second event, this one with Swapped false.
                Assert.True(Rig.WaitFor(() => { lock (swaps) { return swaps.Count == 2; } }, 5000));
                Assert.False(swaps[1].Swapped);
            }
        }

        // D10
        [Fact]
        public void D10_RRHVoltagesGiveEachHeadsReadings()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                // Head A is powered and its bus voltage raised to 11.8 V; head B is left off.
                var card = Rig.CardWithPldroLo(driver, unit);
                Rrh(card, Domain.Channel.A).PowerUp();
                lock (unit.Sync)
                {
                    unit.ChannelCards[0].HotSwapA.BusVolts = 11.8;
                }

                var ciu = driver.CreateInstance(unit.Address);    // the same instance
                ciu.Diagnostics(Encoding.ASCII.GetBytes("RRHVoltages"), out object data);

                // The result is keyed by card number, then by channel, and each entry holds bus
                // voltage, shunt voltage and current. For head A, 0.012 / 0.04 gives 0.3 A;
                // unpowered head B reads three zeros.
                var heads = ((Dictionary<uint, Dictionary<Domain.Channel, double[]>>)data)[1];
                Assert.Equal(11.8, heads[Domain.Channel.A][0], 2);
                Assert.Equal(0.012, heads[Domain.Channel.A][1], 5);
                Assert.Equal(0.3, heads[Domain.Channel.A][2], 3);
                Assert.Equal(new double[3], heads[Domain.Channel.B]);  // head B unpowered
            }
        }
    }
}
