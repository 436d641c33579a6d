/*
 * Drives the channel-card side of the driver end to end against a modelled unit. Each test has
 * Rig.StartUnit fit and set up cards in the model, opens a driver, and enumerates through
 * CreateInstance and EnumerateHardware. It then calls the ICIUChannelCard members. Results are
 * checked twice: once through the driver's own read-backs and once in what the model stored, such
 * as control and trigger register bits and I2C counters. Changes to the model after the unit is
 * running are made under unit.Sync, because its connections may be answering requests at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CIUStandIn;
using Keysight.UXM.Platform.CIU;
using Xunit;
using Domain = Keysight.InstrumentServices.Common.Domain;

namespace CIU.Tests
{
    /// <summary>
    /// Channel card jobs (C1-C6, C9) and the diagnostics over fitted cards (D10), through
    /// CIUDriver -> CreateInstance -> EnumerateHardware -> ChannelCards.
    /// </summary>
    public class ChannelCardTests
    {
        /// <summary>
        /// Used by the tests that need no user-defined LO; C9 and D10 make the same calls by hand
        /// so they can add one before EnumerateHardware. The poll period is set ahead of
        /// enumeration, and only the C6 tests pass a non-zero one (100 ms and 1 ms).
        /// </summary>
        private static ICIUManagement Enumerate(CIUDriver driver, Unit unit, uint pollMilliseconds = 0)
        {
            var management = driver.CreateInstance(unit.Address);
            management.ChannelCardPollFrequencyMilliseconds = pollMilliseconds;
            management.EnumerateHardware();
            return management;
        }

        // C1
        [Fact]
        public void C1_TwoCardsGiveTheirIdentityAndChannels()
        {
            using (var unit = Rig.StartUnit(u =>
            {
                var first = u.FitChannelCard(1);
                first.Serial = "CC0000011";
                first.Revision = "1.2.0";
                first.FpgaVersion = 0x0321;
                first.HwVersion = 4;
                first.HwRevision = (byte)'C';
                var third = u.FitChannelCard(3);
                third.FpgaVersion = 0x0456;
                third.RunningFallbackImage = true;
                third.ClockLocked = false;
            }))
            using (var driver = Rig.NewDriver())
            {
                // Sorted by BoardId so that index 0 is board 1 and index 1 is board 3, whatever
                // order enumeration gives.
                var cards = Enumerate(driver, unit).ChannelCards.OrderBy(c => c.BoardId).ToArray();

                Assert.Equal(new uint[] { 1, 3 }, cards.Select(c => c.BoardId));
                Assert.Equal("CC0000011", cards[0].Serial);
                Assert.Equal("1.2.0", cards[0].FWRevision);
                Assert.Equal(0x0321, cards[0].FpgaVersion);
                Assert.Equal(4, cards[0].HwVersion);
                Assert.Equal((byte)'C', cards[0].HwRevision);
                // Board 1 keeps the model's defaults for the fallback image and the clock, which
                // read back as false and true.
                Assert.False(cards[0].RunningFPGAFallbackImage);
                Assert.True(cards[0].ClockStatus);
                Assert.Equal(0x0456, cards[1].FpgaVersion);
                Assert.True(cards[1].RunningFPGAFallbackImage);
                Assert.False(cards[1].ClockStatus);
                // Every fitted card reports four channels, two of each interface type, whatever
                // identity it was given.
                foreach (var card in cards)
                {
                    Assert.Equal(4, card.Channels.Length);
                    Assert.Equal(2, card.Channels.Count(c => c.Type == ChannelInterfaceType.RemoteRadioHead));
                    Assert.Equal(2, card.Channels.Count(c => c.Type == ChannelInterfaceType.DutIf));
                }
            }
        }

        // C2
        [Fact]
        public void C2_LOAttenuationReadsBackAndLandsInTheControlRegister()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(2)))
            using (var driver = Rig.NewDriver())
            {
                var card = Enumerate(driver, unit).ChannelCards.Single();

                // Both values share a .5 fraction, which the single half-dB bit checked below can
                // express for both attenuators at once.
                card.ApplyLOAttenuation(5.5, 12.5);
                card.QueryLOAttenuation(out double att1, out double att2);
                Assert.Equal(5.5, att1);
                Assert.Equal(12.5, att2);
                // The model's ChannelCards list is indexed by slot minus one, so slot 2 is [1]
                // even though it is the only card fitted.
                uint control = unit.ChannelCards[1].Stored(ChannelCard.Control);
                // Bits 9 to 12 and 13 to 16 hold each attenuator's whole dB inverted: 5 is 0101
                // and is stored as 1010; 12 is 1100 and is stored as 0011.
                Assert.Equal(~5u & 0xF, (control >> 9) & 0xF);
                Assert.Equal(~12u & 0xF, (control >> 13) & 0xF);
                Assert.Equal(0u, (control >> 8) & 1);   // half-dB step is active low

                // Whole values need no half step, so bit 8 returns to 1; by the same inversion, 0
                // dB stores 1111 and 15 dB stores 0000.
                card.ApplyLOAttenuation(0.0, 15.0);
                card.QueryLOAttenuation(out att1, out att2);
                Assert.Equal(0.0, att1);
                Assert.Equal(15.0, att2);
                Assert.Equal(1u, (unit.ChannelCards[1].Stored(ChannelCard.Control) >> 8) & 1);

                // The whole-dB part must fit the 4-bit field, so 16 and -1 are refused. The pair
                // 1.5 and 2.0 is refused because one half-dB bit serves both attenuators and the
                // two values disagree on it.
                Assert.Throws<ArgumentOutOfRangeException>(() => card.ApplyLOAttenuation(16.0, 1.0));
                Assert.Throws<ArgumentOutOfRangeException>(() => card.ApplyLOAttenuation(1.0, -1.0));
                Assert.Throws<ArgumentException>(() => card.ApplyLOAttenuation(1.5, 2.0));
            }
        }

        // C3
        [Fact]
        public void C3_StatusLEDsReadBackAndKeepTheOtherControlBits()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1)))
            using (var driver = Rig.NewDriver())
            {
                var card = Enumerate(driver, unit).ChannelCards.Single();
                card.ApplyLOAttenuation(3.0, 4.0);

                // LED 1 lands in control bit 30 and LED 2 in bit 31, in the same register as the
                // attenuation set just above. The later read-back of 3.0 and 4.0 shows that the
                // LED write keeps the other bits.
                card.ApplyStatusLEDs(new[] { false, true });
                card.QueryStatusLEDs(out bool[] leds);

                Assert.Equal(new[] { false, true }, leds);
                uint control = unit.ChannelCards[0].Stored(ChannelCard.Control);
                Assert.Equal(0u, (control >> 30) & 1);
                Assert.Equal(1u, (control >> 31) & 1);
                card.QueryLOAttenuation(out double att1, out double att2);
                Assert.Equal(3.0, att1);
                Assert.Equal(4.0, att2);
            }
        }

        // C4
        [Fact]
        public void C4_ADCAndTemperatureGiveTheStandInReadings()
        {
            using (var unit = Rig.StartUnit(u =>
            {
                var fitted = u.FitChannelCard(1);
                fitted.Adc[(int)ChannelCardADC.LO_DET_ADC] = 2048;
                fitted.Adc[(int)ChannelCardADC.ABUS_P5V0_SW_A] = 1000;
                fitted.Temperature.Celsius = 25.5;
            }))
            using (var driver = Rig.NewDriver())
            {
                var card = Enumerate(driver, unit).ChannelCards.Single();

                // The overload is chosen by the out type: short gives the raw count, and double
                // gives volts scaled as raw × 3.3 / 4095, so 1000 reads as about 0.806 V.
                card.QueryADC(ChannelCardADC.LO_DET_ADC, out short raw);
                card.QueryADC(ChannelCardADC.ABUS_P5V0_SW_A, out double volts);
                card.QueryTemperature(out double celsius);

                Assert.Equal(2048, raw);
                Assert.Equal(1000 * 3.3 / 4095, volts, 6);
                Assert.Equal(25.5, celsius);
            }
        }

        // C4: a sensor that leaves its address unacknowledged once is read at the retry
        [Fact]
        public void C4_TemperatureIsReadAfterTheSensorRefusesItsAddressOnce()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1).Temperature.Celsius = 30.0))
            using (var driver = Rig.NewDriver())
            {
                var card = Enumerate(driver, unit).ChannelCards.Single();
                // The refusal is armed only after enumeration, which already writes to the sensor
                // at start-up, so it is the query below that meets it; the driver is expected to
                // retry and still read 30.0.
                lock (unit.Sync)
                {
                    unit.ChannelCards[0].Temperature.Refusals = 1;
                }

                card.QueryTemperature(out double celsius);

                Assert.Equal(30.0, celsius);
            }
        }

        // C5
        [Fact]
        public void C5_TriggerRoutingLandsInTheCardsTriggerRegister()
        {
            using (var unit = Rig.StartUnit(u =>
            {
                u.FitChannelCard(1);
                u.FitChannelCard(2);
            }))
            using (var driver = Rig.NewDriver())
            {
                var card = Enumerate(driver, unit).ChannelCards.Single(c => c.BoardId == 2);
                // ChannelCard1Trigger + 4 is board 2's trigger register; board 1's, at
                // ChannelCard1Trigger itself, must stay 0 because the writes go only to the
                // addressed card.
                Func<uint> register = () => unit.Control.Read(ControlCard.ChannelCard1Trigger + 4);

                card.ConfigureBncTriggers(true, true);
                card.ConfigureBncTriggerMapping(BncTrigger.Trigger3, ChannelCardTrigger.C, true);
                card.TestTrigger(ChannelCardTrigger.B, true);

                // The second check traces the bits. Bits 9 and 13 go when the second BNC trigger
                // is disabled and test trigger B is released. So bit 8 is the first BNC trigger,
                // bit 9 the second, bit 13 test trigger B, and 2 << 4 with bit 18 the
                // Trigger3-to-C mapping.
                Assert.Equal((1u << 8) | (1u << 9) | (2u << 4) | (1u << 18) | (1u << 13), register());
                Assert.Equal(0u, unit.Control.Read(ControlCard.ChannelCard1Trigger));

                card.TestTrigger(ChannelCardTrigger.B, false);
                card.ConfigureBncTriggers(true, false);
                Assert.Equal((1u << 8) | (2u << 4) | (1u << 18), register());
                Assert.Throws<InvalidOperationException>(() => card.TestTrigger(ChannelCardTrigger.A, true));
            }
        }

        // C6
        [Fact]
        public void C6_MonitorThreadRaisesClockAndLOSignalEvents()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1).Adc[(int)ChannelCardADC.LO_DET_ADC] = 2048))
            using (var driver = Rig.NewDriver())
            {
                // Events come from the monitor thread every 100 ms, so the checks wait up to 5 s
                // for the lists to grow instead of asserting at once.
                var card = Enumerate(driver, unit, 100).ChannelCards.Single();
                var clock = new List<bool>();
                var alerts = new List<CIULOSignalEvent>();
                card.ClockStatusChanged += (sender, args) => clock.Add(((ICIUChannelCard)sender).ClockStatus);
                card.LOSignalStatusAlert += (sender, args) => alerts.Add(args);
                card.ConfigureLOSignalMonitoring(1.0, 2.0, true);

                lock (unit.Sync)
                {
                    unit.ChannelCards[0].ClockLocked = false;
                }
                Assert.True(Rig.WaitFor(() => clock.Count == 1, 5000));
                Assert.False(clock[0]);
                Assert.Empty(alerts);   // 1.65 V lies between the thresholds

                lock (unit.Sync)
                {
                    unit.ChannelCards[0].Adc[0] = 500;  // 0.40 V
                }
                // 500 × 3.3 / 4095 ≈ 0.403 V is under the 1.0 V low threshold, which gives one
                // BelowThreshold alert for board 1. The alert's reading follows Adc[0], so that
                // entry is the LO detector.
                Assert.True(Rig.WaitFor(() => alerts.Count == 1, 5000));
                Assert.Equal(CIULOSignalEvent.EventType.BelowThreshold, alerts[0].Type);
                Assert.Equal(1u, alerts[0].ChannelCardId);
                Assert.Equal(500 * 3.3 / 4095, alerts[0].Reading, 6);

                // Resetting re-arms the alert; the level is still 0.403 V, so a later poll raises
                // a second one.
                card.ResetAlert(CIULOSignalEvent.EventType.BelowThreshold);
                Assert.True(Rig.WaitFor(() => alerts.Count == 2, 5000));

                lock (unit.Sync)
                {
                    unit.ChannelCards[0].ClockLocked = true;
                }
                // Relocking gives exactly one more event, now reporting ClockStatus true, so
                // events come per change and not per poll.
                Assert.True(Rig.WaitFor(() => clock.Count == 2, 5000));
                Assert.True(clock[1]);
            }
        }

        // C6: the monitor's first polls come while the card is still reading its flash; a hot-swap
        // alert that differs from the state cached at start must not stop it
        [Fact]
        public void C6_MonitorPollingBeforeTheChannelsExistGoesOn()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1).HotSwapA.AlertHeld = true))
            using (var driver = Rig.NewDriver())
            {
                // A 1 ms period makes the first polls overlap the card's start-up; the clock event
                // arriving at all shows the monitor carried on past them.
                var card = Enumerate(driver, unit, 1).ChannelCards.Single();
                var clock = new List<bool>();
                card.ClockStatusChanged += (sender, args) => clock.Add(((ICIUChannelCard)sender).ClockStatus);

                lock (unit.Sync)
                {
                    unit.ChannelCards[0].ClockLocked = false;
                }
                Assert.True(Rig.WaitFor(() => clock.Count == 1, 5000));
            }
        }

        // C9
        [Fact]
        public void C9_RetriesAndLOOptions()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1).Retries = 7))
            using (var driver = Rig.NewDriver())
            {
                var management = driver.CreateInstance(unit.Address);
                // Added before EnumerateHardware so that LoCards holds exactly one entry for the
                // Single call below.
                management.AddUserDefinedLO(new UserLo());
                management.EnumerateHardware();
                var card = management.ChannelCards.Single();

                // The retry count set in the model reads back unchanged through the driver.
                Assert.Equal(7u, card.FirmwareCommunicationsRetries);

                var lo = management.LoCards.Single();
                // SetLoOptions takes the LO by ref, and LOCard must then hold that very instance,
                // as Assert.Same checks by reference.
                card.SetLoOptions(ref lo);
                Assert.Same(lo, card.LOCard);
            }
        }

        // D10
        [Fact]
        public void D10_DumpAndI2CMetricsCoverTheFittedCards()
        {
            using (var unit = Rig.StartUnit(u =>
            {
                u.FitChannelCard(1);
                u.FitChannelCard(4).ModemGpio = 0x5;
            }))
            using (var driver = Rig.NewDriver())
            {
                var management = driver.CreateInstance(unit.Address);
                management.AddUserDefinedLO(new UserLo());
                management.EnumerateHardware();
                // Only board 4 runs a temperature query, which the AD7747 read counters below tell
                // apart from board 1.
                management.ChannelCards.Single(c => c.BoardId == 4).QueryTemperature(out double _);

                // Diagnostics takes an ASCII command name. "Dump" returns text with a section per
                // fitted card; "I2CMetrics" returns a map from board id to device name to counter
                // array.
                management.Diagnostics(System.Text.Encoding.ASCII.GetBytes("Dump"), out object dump);
                management.Diagnostics(System.Text.Encoding.ASCII.GetBytes("I2CMetrics"), out object metrics);

                string text = (string)dump;
                Assert.Contains("Channel Card 1:", text);
                Assert.Contains("Channel Card 4:", text);
                var boards = (Dictionary<uint, Dictionary<string, ulong[]>>)metrics;
                // Only the fitted boards 1 and 4 appear, each with the same three I2C devices.
                Assert.Equal(new uint[] { 1, 4 }, boards.Keys.OrderBy(k => k));
                foreach (var board in boards.Values)
                {
                    Assert.Equal(new[] { "AD7747", "TPS2483_A", "TPS2483_B" }, board.Keys.OrderBy(k => k));
                    // no transfer failed; every one succeeded at the first go
                    Assert.All(board.Values, counters => Assert.Equal(0ul, counters[0] + counters[2] + counters[3] + counters[4] + counters[6] + counters[7]));
                }
                // AD7747 reads: status and data per temperature query, none at start-up
                Assert.Equal(2ul, boards[4]["AD7747"][1]);
                Assert.Equal(0ul, boards[1]["AD7747"][1]);
                // AD7747 writes at start-up: reset, configuration, VT setup
                Assert.Equal(3ul, boards[1]["AD7747"][5]);
            }
        }
    }
}
