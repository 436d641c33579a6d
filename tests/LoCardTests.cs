using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CIUStandIn;
using Keysight.UXM.Platform.CIU;
using Microsoft.Win32;
using Xunit;

namespace CIU.Tests
{
    /// <summary>
    /// Legacy LO cards, their lock, the LO distribution module and frequency plans.
    /// </summary>
    public class LoCardTests
    {
        /// <summary>
        /// Slot 1 is LoSlots[0], which the driver reports as the card with Data.Id 1, and slot 2 is
        /// LoSlots[1] with Id 2.
        /// </summary>
        private static Unit StartUnit(LoSlotKind slot1, LoSlotKind slot2)
        {
            return Rig.StartUnit(u =>
            {
                u.LoSlots[0].Kind = slot1;
                u.LoSlots[1].Kind = slot2;
            });
        }

        /// <summary>
        /// The slot number is 1-based, so Register(unit, 1) reads LoSlots[0]; the read holds
        /// unit.Sync, the same lock the L2 test takes to read a slot's lock flag.
        /// </summary>
        private static uint Register(Unit unit, int slot)
        {
            lock (unit.Sync)
            {
                return unit.LoSlots[slot - 1].Register;
            }
        }

        // L1
        [Fact]
        public void L1_LegacyCardConfiguresPldroSynthAndNone()
        {
            using (var unit = StartUnit(LoSlotKind.Legacy, LoSlotKind.Empty))
            using (var driver = Rig.NewDriver())
            {
                var ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                var lo = Assert.Single(ciu.LoCards);
                Assert.Equal(unit.LoSlots[0].LegacySerial, lo.Serial);
                Assert.Equal(unit.LoSlots[0].LegacyRevision, lo.FWRevision);
                Assert.Equal(1, lo.Data.Id);
                Assert.Equal(new[] { LoOscillator.PLDRO, LoOscillator.SYNTH }, lo.SupportedLO);
                // The SYNTH range is 10200 MHz up to 11000000000 Hz, that is 11000 MHz, so 11001
                // further down is one above the top.
                Assert.Equal(10200u, lo.GetLOMinimumFrequencyMHz(LoOscillator.SYNTH));
                Assert.Equal(11000000000ul, lo.GetLOMaximumFrequencyHz(LoOscillator.SYNTH));

                lo.Configure(LoOscillator.PLDRO, 13500);
                Assert.True(lo.Configured);
                Assert.Equal(LoOscillator.PLDRO, lo.SelectedLO);
                Assert.Equal(13500u, lo.FrequencyMHz);
                // PLDRO at 13500 MHz sets only the PLDRO power bit and bit 8 in the slot register.
                Assert.Equal(LoSlot.PldroPowerBit | 1u << 8, Register(unit, 1));

                lo.Configure(LoOscillator.NONE, 0);
                Assert.False(lo.Configured);
                // Configuring NONE clears the whole register to zero and leaves the card
                // unconfigured.
                Assert.Equal(0u, Register(unit, 1));

                lo.Configure(LoOscillator.SYNTH, 10500);
                Assert.True(lo.Configured);
                Assert.Equal(LoOscillator.SYNTH, lo.SelectedLO);
                Assert.Equal(10500000000ul, lo.FrequencyHz);
                Assert.Equal(LoSlot.SynthPowerBit | 1u << 3 | 1u << 8, Register(unit, 1));
                // The synthesizer is written an offset from the 10200 MHz bottom of its range:
                // 10500 - 10200 = 300.
                Assert.Equal(new[] { 300u }, unit.LoSlots[0].SynthWrites);

                Assert.Throws<ArgumentOutOfRangeException>(() => lo.Configure(LoOscillator.SYNTH, 11001));
                // A refused frequency leaves the card unconfigured rather than at its previous
                // setting, with SelectedLO NONE and FrequencyMHz at uint.MaxValue.
                Assert.False(lo.Configured);
                Assert.Equal(LoOscillator.NONE, lo.SelectedLO);
                Assert.Equal(uint.MaxValue, lo.FrequencyMHz);
            }
        }

        // L1: a refused configure switches the card off, so the next monitor poll finds it unlocked
        [Fact]
        public void L1_RefusedConfigureSwitchesTheCardOff()
        {
            using (var unit = StartUnit(LoSlotKind.Legacy, LoSlotKind.Empty))
            using (var driver = Rig.NewDriver())
            {
                var ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                var lo = ciu.LoCards.Single();
                lo.Configure(LoOscillator.PLDRO, 13500);
                // 12500 MHz is refused for PLDRO, and the register drops from the PLDRO bits to
                // zero.
                Assert.Throws<ArgumentOutOfRangeException>(() => lo.Configure(LoOscillator.PLDRO, 12500));
                Assert.Equal(0u, Register(unit, 1));

                // one monitor poll (every 5 s)
                Thread.Sleep(6000);
                Assert.False(lo.Configured);
                Assert.False(lo.ClockLocked);
            }
        }

        // L1 (registry LOCardType1 = SYNTH_PLDRO_SUBSTITUTE)
        [Fact]
        public void L1_RegistryTypeGivesSubstituteOscillator()
        {
            const string key = @"SOFTWARE\Keysight\E7770";
            using (var settings = Registry.LocalMachine.CreateSubKey(key))
            {
                // The enum's integer value goes in as a DWORD under LOCardType1 for slot 1, before
                // the driver is created.
                settings.SetValue("LOCardType1", (int)LoOscillator.SYNTH_PLDRO_SUBSTITUTE, RegistryValueKind.DWord);
            }
            try
            {
                using (var unit = StartUnit(LoSlotKind.Legacy, LoSlotKind.Empty))
                using (var driver = Rig.NewDriver())
                {
                    var ciu = driver.CreateInstance(unit.Address);
                    ciu.EnumerateHardware();
                    var lo = Assert.Single(ciu.LoCards);
                    Assert.Equal(new[] { LoOscillator.SYNTH_PLDRO_SUBSTITUTE }, lo.SupportedLO);
                    // With the registry type set, the card lists only the substitute oscillator
                    // and refuses plain PLDRO.
                    Assert.Throws<NotSupportedException>(() => lo.Configure(LoOscillator.PLDRO, 13500));

                    lo.Configure(LoOscillator.SYNTH_PLDRO_SUBSTITUTE, 3000);
                    Assert.True(lo.Configured);
                    Assert.True(lo.ClockLocked);
                    Assert.Equal(3000u, lo.FrequencyMHz);
                    Assert.Equal(LoSlot.SynthPowerBit | LoSlot.SwitchABit | 1u << 8, Register(unit, 1));
                    // Here the synthesizer write is offset from 2575 MHz: 3000 - 2575 = 425.
                    Assert.Equal(new[] { 3000u - 2575u }, unit.LoSlots[0].SynthWrites);
                }
            }
            finally
            {
                // The finally block removes the value even when an assertion fails; passing false
                // makes DeleteValue ignore a value that is already gone.
                using (var settings = Registry.LocalMachine.OpenSubKey(key, true))
                {
                    settings.DeleteValue("LOCardType1", false);
                }
            }
        }

        // L2; also: a card switching oscillators waits for its own lock bits to clear, not for
        // those of the card in the other slot.
        [Fact]
        public void L2_LockFollowsTheCardsOwnBits()
        {
            using (var unit = StartUnit(LoSlotKind.Legacy, LoSlotKind.Legacy))
            using (var driver = Rig.NewDriver())
            {
                var ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                var lo1 = ciu.LoCards.Single(c => c.Data.Id == 1);
                var lo2 = ciu.LoCards.Single(c => c.Data.Id == 2);
                var events = new List<bool>();
                // The handler runs on whatever thread raises the event, so the list is locked both
                // here and where the test reads it.
                lo2.ClockStatusChanged += (sender, args) =>
                {
                    lock (events)
                    {
                        events.Add(args.Locked);
                    }
                };

                lo1.Configure(LoOscillator.PLDRO, 13500);
                lo2.Configure(LoOscillator.PLDRO, 13500);
                // The wait of up to 2 s ensures slot 1's PLDRO lock bit is set before slot 2
                // switches, so those bits are present while slot 2 waits.
                Assert.True(Rig.WaitFor(() => { lock (unit.Sync) { return unit.LoSlots[0].PldroLocked; } }, 2000));

                var start = DateTime.Now;
                lo2.Configure(LoOscillator.SYNTH, 10200);
                // Slot 2 powering its synthesizer within 9 s of the call shows it did not wait on
                // slot 1's lock bits, which stay set while slot 1 runs PLDRO.
                Assert.True(unit.LoSlots[1].SynthPoweredAt.Value - start < TimeSpan.FromSeconds(9));
                Assert.True(lo2.ClockLocked);
                // 10200 MHz is the bottom of the SYNTH range, so the write is 10200 - 10200 = 0.
                Assert.Equal(new[] { 0u }, unit.LoSlots[1].SynthWrites);
                lock (events)
                {
                    Assert.True(events.Last());
                }

                lo2.Configure(LoOscillator.NONE, 0);
                Assert.False(lo2.ClockLocked);
                lock (events)
                {
                    Assert.False(events.Last());
                }
                // Switching slot 2 off must leave slot 1 reported as locked, checked for up to 6 s
                // to cover a monitor poll.
                Assert.True(Rig.WaitFor(() => lo1.ClockLocked, 6000));
            }
        }

        // L3
        [Fact]
        public void L3_FrequencyPlanHoldsTheRequestedRf()
        {
            using (var unit = StartUnit(LoSlotKind.Legacy, LoSlotKind.Empty))
            using (var driver = Rig.NewDriver())
            {
                var ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                var lo = Assert.Single(ciu.LoCards);

                // 9000 MHz RF is served by PLDRO at 13500 MHz with a 4300 MHz IF, inside an RF
                // band of 8900 to 9599 MHz.
                lo.GetFrequencyPlanInformation(9000, out IFrequencyPlan plan);
                Assert.Equal(LoOscillator.PLDRO, plan.LO);
                Assert.Equal(13500u, plan.LOFrequencyMHz);
                Assert.Equal(4300u, plan.IFFrequencyMHz);
                Assert.Equal(8900u, plan.RFStartFrequencyMHz);
                Assert.Equal(9599u, plan.RFStopFrequencyMHz);
                Assert.Equal(new[] { ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter }, plan.TxPathOptions);
                Assert.Equal(new[] { ConnectionOption.ConverterHighIFFilter }, plan.RxPathOptions);

                // 8899 MHz is one below that PLDRO band's start, so the plan moves to SYNTH with
                // an IF of 1100 MHz and a band starting at 8800 MHz.
                lo.GetFrequencyPlanInformation(8899, out plan);
                Assert.Equal(LoOscillator.SYNTH, plan.LO);
                Assert.Equal(10300u - 9200u, plan.IFFrequencyMHz);
                Assert.Equal(8800u, plan.RFStartFrequencyMHz);
                Assert.Equal(new[] { ConnectionOption.ConverterLowIFFilter }, plan.RxPathOptions);

                // 13200 MHz has no plan, and the call throws rather than returning one.
                Assert.Throws<NotSupportedException>(() => lo.GetFrequencyPlanInformation(13200, out plan));
            }
        }

        // D4 (legacy card and distribution module)
        [Fact]
        public void D4_EnumeratesLegacyCardAndDistributionModule()
        {
            using (var unit = Rig.StartUnit(u =>
            {
                u.LoSlots[0].Kind = LoSlotKind.Legacy;
                u.LoSlots[1].Kind = LoSlotKind.Distribution;
                // The distribution module's EEPROM holds text fields at offsets 0, 16 and 32; the
                // ones at 16 and 32 come back as Serial and BoardRevision.
                u.LoSlots[1].SetEepromField(0, "E7770-66807");
                u.LoSlots[1].SetEepromField(16, "MY5550001");
                u.LoSlots[1].SetEepromField(32, "B");
            }))
            using (var driver = Rig.NewDriver())
            {
                var ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                Assert.Equal(2, ciu.LoCards.Length);
                Assert.Equal(1, ciu.LoCards[0].Data.Id);
                // The legacy card in slot 1 is not exposed as a distribution module, while slot
                // 2's module reports DISTRIBUTION as its oscillator.
                Assert.False(ciu.LoCards[0] is ICIULODistributionModule);
                var distribution = Assert.IsAssignableFrom<ICIULODistributionModule>(ciu.LoCards[1]);
                Assert.Equal(2, distribution.Data.Id);
                Assert.Equal("MY5550001", distribution.Serial);
                Assert.Equal("B", distribution.BoardRevision);
                Assert.Equal(LoOscillator.DISTRIBUTION, distribution.SelectedLO);
            }
        }

        // L10
        [Fact]
        public void L10_DistributionModeSetsTheSwitch()
        {
            using (var unit = Rig.StartUnit(u =>
            {
                u.LoSlots[1].Kind = LoSlotKind.Distribution;
                u.LoSlots[1].SetEepromField(0, "E7770-66807");
            }))
            using (var driver = Rig.NewDriver())
            {
                var ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                var distribution = Assert.IsAssignableFrom<ICIULODistributionModule>(Assert.Single(ciu.LoCards));
                // Right after enumeration the module reports LO In 2 distribution.
                Assert.Equal(DistributionMode.DistributeLoIn2ToAuxOutputs, distribution.CurrentDistributionMode);

                distribution.SetDistributionMode(DistributionMode.DistributeAuxInToAuxOutputs);
                Assert.Equal(LoSlot.SwitchABit, Register(unit, 2) & LoSlot.SwitchABit);
                Assert.False(unit.LoSlots[1].SwitchToLoIn2);
                Assert.Equal(DistributionMode.DistributeAuxInToAuxOutputs, distribution.CurrentDistributionMode);

                distribution.SetDistributionMode(DistributionMode.DistributeLoIn2ToAuxOutputs);
                Assert.Equal(0u, Register(unit, 2) & LoSlot.SwitchABit);
                Assert.True(unit.LoSlots[1].SwitchToLoIn2);
                Assert.Equal(DistributionMode.DistributeLoIn2ToAuxOutputs, distribution.CurrentDistributionMode);
            }
        }
    }
}
