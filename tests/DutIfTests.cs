using System;
using System.Linq;
using CIUStandIn;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.UXM.Platform.CIU;
using Xunit;

namespace CIU.Tests
{
    /// <summary>
    /// DUT-IF channel jobs (F1-F8), through a fitted card's DUT-IF channels with a PLDRO-configured
    /// legacy LO handed to the card by SetLoOptions.
    /// </summary>
    public class DutIfTests
    {
        // channel card control register
        private const int SW9A = 0, SW8 = 2, SW3 = 3, SW4 = 4, SW6 = 5, SW1And5 = 6, SW2And7 = 7, TrigToCustIFSwitch = 17;
        // channel card power register
        private const int LOEnable = 4, P5V6LoopBack = 5, P3V3UCIF = 6, UCIF = 7, P3V3UCRF = 8, DCIF = 9, P3V3DCRF = 10,
            P3V3DCIF = 11, P6V0 = 12, P5V0 = 13, N4V0 = 14, P3V3 = 15, Amp2CLO = 16, Amp3CLO = 17;
        // DUT-IF control register
        private const int UCIFFilter = 0, UCRFFilter = 1, UCRFGain = 2, DCIFFilter = 3, VATT1DCMode = 14, Loopback = 15, CustomerIFPower = 16;

        /// <summary>
        /// Single throws unless exactly one DUT-IF channel on the card has this id.
        /// </summary>
        private static ICIUDUTIFChannel DutIf(ICIUChannelCard card, Channel id)
        {
            return card.Channels.OfType<ICIUDUTIFChannel>().Single(c => c.Id == id);
        }

        private static T State<T>(Unit unit, Func<ChannelCard, T> read)
        {
            lock (unit.Sync)
            {
                return read(unit.ChannelCards[0]);
            }
        }

        private static bool Bit(uint register, int bit)
        {
            // Shift binds tighter than &, so this is (register >> bit) & 1.
            return (register >> bit & 1) != 0;
        }

        private static bool[] Bits(uint register, params int[] bits)
        {
            return bits.Select(b => Bit(register, b)).ToArray();
        }

        private static void Hold(Unit unit, ABUSMeasurements measurement, ushort code)
        {
            lock (unit.Sync)
            {
                // Codes are keyed by the measurement's enum name and go to the card's first DUT-IF
                // entry, DutIf[0].
                unit.ChannelCards[0].DutIf[0].AbusCodes[measurement.ToString()] = code;
            }
        }

        /// <summary>
        /// Mirrors the low 8 bits, moving bit n to bit 7 - n and dropping higher bits. Example: 41
        /// is 00101001, which reversed is 10010100, or 148.
        /// </summary>
        private static uint Reversed(uint code)
        {
            uint result = 0;
            for (int n = 0; n < 8; n++)
            {
                result |= (code >> n & 1) << (7 - n);
            }
            return result;
        }

        // F1
        [Fact]
        public void F1_PowerAndPathsSetTheModuleAndSwitchBits()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var card = Rig.CardWithPldroLo(driver, unit);
                var a = DutIf(card, Channel.A);
                var b = DutIf(card, Channel.B);
                Func<uint> control = () => State(unit, c => c.Stored(ChannelCard.Control));
                Func<uint> power = () => State(unit, c => c.Stored(ChannelCard.Power));
                Func<uint> dutIfA = () => State(unit, c => c.Stored(ChannelCard.DutIfA));
                // StartCardWithLegacyLo gives a card whose DUT-IF module reads as fitted.
                Assert.True(a.IFDaughterBoardFitted);

                // PowerUp sets the channel's CustomerIFPower bit, switches on the four shared
                // supply rails, and gives every DAC power control 0xF and output range 3 on all
                // four outputs.
                a.PowerUp();
                Assert.True(a.PowerApplied);
                Assert.True(Bit(dutIfA(), CustomerIFPower));
                Assert.All(Bits(power(), P6V0, P5V0, N4V0, P3V3), Assert.True);
                foreach (var dac in State(unit, c => c.DutIf[0].Dacs))
                {
                    Assert.Equal(0xF, dac.PowerControl);
                    Assert.Equal(new ushort[] { 3, 3, 3, 3 }, dac.OutputRange);
                }

                // bypass: both directions around the converters
                a.SetRFPath(Connector.Front_IFIn, Connector.Rear_IFOut, ConnectionOption.BypassConverter);
                a.SetRFPath(Connector.Rear_IFIn, Connector.Front_IFOut, ConnectionOption.BypassConverter);
                // The register bits are checked after ConfigureRFPaths(true) applies the paths set
                // by SetRFPath.
                a.ConfigureRFPaths(true);
                Assert.True(a.RFPathsEnabled);
                // Bypass sets SW1And5 and SW4 and leaves SW2And7 and SW6 clear, while every
                // converter and loopback supply stays off.
                Assert.Equal(new[] { false, true, true, false }, Bits(control(), SW2And7, SW1And5, SW4, SW6));
                Assert.All(Bits(power(), P3V3UCIF, UCIF, DCIF, P3V3DCIF, P5V6LoopBack), Assert.False);
                a.ConfigureRFPaths(false);

                // loopback: IF in through the up-converter back to IF out
                a.SetRFPath(Connector.Front_IFIn, Connector.Front_IFOut, ConnectionOption.Loopback);
                a.ConfigureRFPaths(true);
                // Loopback sets SW2And7 and SW3 and powers the loopback and IF converter sections,
                // while the LO and RF sections stay off.
                Assert.Equal(new[] { true, false, true, false }, Bits(control(), SW2And7, SW1And5, SW3, SW8));
                Assert.All(Bits(power(), P5V6LoopBack, P3V3UCIF, UCIF, DCIF, P3V3DCIF), Assert.True);
                Assert.All(Bits(power(), LOEnable, P3V3UCRF, P3V3DCRF, Amp2CLO, Amp3CLO), Assert.False);
                Assert.True(Bit(dutIfA(), Loopback));
                // Disabling clears the module's Loopback bit again.
                a.ConfigureRFPaths(false);
                Assert.False(Bit(dutIfA(), Loopback));

                // converters: transmit to the rear IF out, receive from the rear IF in
                a.SetRFPath(Connector.Front_IFIn, Connector.Rear_IFOut, ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter, ConnectionOption.UpConverterRFGainAmplifier);
                a.SetRFPath(Connector.Rear_IFIn, Connector.Front_IFOut, ConnectionOption.ConverterLowIFFilter);
                a.ConfigureRFPaths(true);
                // Both converters set SW2And7, SW4 and SW8 with SW1And5 and SW3 clear, and they
                // power the LO and every converter section except the loopback supply.
                Assert.Equal(new[] { true, true, false, false, true }, Bits(control(), SW2And7, SW4, SW1And5, SW3, SW8));
                Assert.All(Bits(power(), LOEnable, P3V3UCIF, UCIF, P3V3UCRF, DCIF, P3V3DCRF, P3V3DCIF, Amp2CLO, Amp3CLO), Assert.True);
                Assert.False(Bit(power(), P5V6LoopBack));
                // The filter bits work like this: high IF sets UCIFFilter, high RF leaves
                // UCRFFilter clear, the gain amplifier sets UCRFGain, and the low IF filter on the
                // receive path sets DCIFFilter.
                Assert.Equal(new[] { true, false, true, true }, Bits(dutIfA(), UCIFFilter, UCRFFilter, UCRFGain, DCIFFilter));
                // While the paths stay enabled, low IF clears UCIFFilter and low RF sets
                // UCRFFilter, and UCRFGain keeps its value.
                a.ChangeRFPathOptions(true, ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter);
                Assert.Equal(new[] { false, true, true }, Bits(dutIfA(), UCIFFilter, UCRFFilter, UCRFGain));
                a.ConfigureRFPaths(false);
                // Disabling opens SW8.
                Assert.False(Bit(control(), SW8));

                // receive only: DUT in/out through the down-converter to IF out
                a.SetRFPath(Connector.Front_DUTInOut, Connector.Front_IFOut);
                a.ConfigureRFPaths(true);
                // Receive only sets SW3 and SW8 with SW1And5 clear, and powers the down-converter
                // RF, IF and Amp3 LO parts.
                Assert.Equal(new[] { false, true, true }, Bits(control(), SW1And5, SW3, SW8));
                Assert.All(Bits(power(), P3V3DCRF, DCIF, Amp3CLO), Assert.True);
                a.ConfigureRFPaths(false);

                // Front IF in to front IF out with no options is refused, although the same pair
                // was accepted above with Loopback.
                Assert.Throws<ArgumentException>(() => a.SetRFPath(Connector.Front_IFIn, Connector.Front_IFOut));

                // B is powered before A goes down, so the shared rails must stay on while A's
                // CustomerIFPower bit clears and B's stays set.
                b.PowerUp();
                a.PowerDown();
                Assert.False(a.PowerApplied);
                Assert.False(Bit(dutIfA(), CustomerIFPower));
                Assert.True(Bit(State(unit, c => c.Stored(ChannelCard.DutIfB)), CustomerIFPower));
                Assert.All(Bits(power(), P6V0, P5V0, N4V0, P3V3), Assert.True);
            }
        }

        // F1: a transmit path after a receive-only one is used again
        [Fact]
        public void F1_LoopbackAfterReceiveOnlyPathIsPowered()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var b = DutIf(Rig.CardWithPldroLo(driver, unit), Channel.B);
                b.PowerUp();
                // A receive-only path is enabled and disabled first, so the loopback that follows
                // must not inherit its power state.
                b.SetRFPath(Connector.Front_DUTInOut, Connector.Front_IFOut);
                b.ConfigureRFPaths(true);
                b.ConfigureRFPaths(false);

                b.SetRFPath(Connector.Front_IFIn, Connector.Front_IFOut, ConnectionOption.Loopback);
                b.ConfigureRFPaths(true);
                // The loopback supply comes on and the LO stays off, as in the loopback case of
                // the first F1 test.
                Assert.True(Bit(State(unit, c => c.Stored(ChannelCard.Power)), P5V6LoopBack));
                Assert.False(Bit(State(unit, c => c.Stored(ChannelCard.Power)), LOEnable));
                // channel B's loopback bit is active low
                Assert.False(Bit(State(unit, c => c.Stored(ChannelCard.DutIfB)), Loopback));
                // With channel B's loopback enabled, the compensation call must be accepted
                // without throwing.
                b.ApplyLoopbackDetectorTempCompensation(5200);
            }
        }

        // F1: without the DUT-IF module only bypass paths are accepted and nothing on the module is powered
        [Fact]
        public void F1_WithoutTheModuleOnlyBypassPathsAreAccepted()
        {
            using (var unit = Rig.StartUnit(u =>
            {
                u.LoSlots[0].Kind = LoSlotKind.Legacy;
                // FitChannelCard returns the card, so the module can be marked absent inside the
                // start callback.
                u.FitChannelCard(1).DutIfModuleFitted = false;
            }))
            using (var driver = Rig.NewDriver())
            {
                var a = DutIf(Rig.CardWithPldroLo(driver, unit), Channel.A);
                Assert.False(a.IFDaughterBoardFitted);

                // PowerUp still returns normally but sets neither CustomerIFPower nor any of the
                // four rails.
                a.PowerUp();
                Assert.False(Bit(State(unit, c => c.Stored(ChannelCard.DutIfA)), CustomerIFPower));
                Assert.All(Bits(State(unit, c => c.Stored(ChannelCard.Power)), P6V0, P5V0, N4V0, P3V3), Assert.False);
                // With no module, gain adjustment throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.IFVATT1UC, 1.0));
                Assert.Throws<ArgumentException>(() => a.SetRFPath(Connector.Front_IFIn, Connector.Rear_IFOut));
                Assert.Throws<ArgumentException>(() => a.SetRFPath(Connector.Front_IFIn, Connector.Front_IFOut, ConnectionOption.Loopback));

                // Bypass in both directions is still accepted and sets SW1And5 with SW2And7 clear.
                a.SetRFPath(Connector.Front_IFIn, Connector.Rear_IFOut, ConnectionOption.BypassConverter);
                a.SetRFPath(Connector.Rear_IFIn, Connector.Front_IFOut, ConnectionOption.BypassConverter);
                a.ConfigureRFPaths(true);
                Assert.Equal(new[] { false, true }, Bits(State(unit, c => c.Stored(ChannelCard.Control)), SW2And7, SW1And5));
            }
        }

        // F1: the second channel's paths must match those the first one has enabled
        [Fact]
        public void F1_SecondChannelMustMatchTheEnabledPaths()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var card = Rig.CardWithPldroLo(driver, unit);
                var a = DutIf(card, Channel.A);
                var b = DutIf(card, Channel.B);
                a.PowerUp();
                b.PowerUp();
                // A's enabled loopback becomes the path set that B has to match.
                a.SetRFPath(Connector.Front_IFIn, Connector.Front_IFOut, ConnectionOption.Loopback);
                a.ConfigureRFPaths(true);

                b.SetRFPath(Connector.Front_IFIn, Connector.Rear_IFOut);
                b.SetRFPath(Connector.Rear_IFIn, Connector.Front_IFOut);
                // B's converter paths differ, so enabling throws CIUException and leaves B's paths
                // disabled.
                Assert.Throws<CIUException>(() => b.ConfigureRFPaths(true));
                Assert.False(b.RFPathsEnabled);

                b.SetRFPath(Connector.Front_IFIn, Connector.Front_IFOut, ConnectionOption.Loopback);
                b.ConfigureRFPaths(true);
                Assert.True(b.RFPathsEnabled);
                // channel B's loopback bit is active low
                Assert.False(Bit(State(unit, c => c.Stored(ChannelCard.DutIfB)), Loopback));
            }
        }

        // F2
        [Fact]
        public void F2_GainSettingsReachTheirPartsAndModeBitsFlip()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var a = DutIf(Rig.CardWithPldroLo(driver, unit), Channel.A);
                a.PowerUp();

                // VATT3UC: DAC A of the first AD5734; -2.5 V is code -4096 in 14-bit two's complement
                a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.VATT3UC, -2.5);
                a.QueryUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.VATT3UC, out double volts);
                a.QueryUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.VATT3UC, out double raw, AttenuationQuantity.Raw);
                Assert.Equal(-2.5, volts);
                // Raw reads back the 14-bit code: -4096 wraps to 16384 - 4096 = 12288, which is
                // 0x3000, and at that scale 1 V is 1638.4 codes.
                Assert.Equal(0x3000, raw);
                // The DAC register holds the 14-bit code shifted left by 2, which is 0xC000 here.
                Assert.Equal(0x3000 << 2, State(unit, c => c.DutIf[0].Dacs[0].Dac[0]));

                // both channels of VATT2DC (second AD5734, DAC C primary and DAC D secondary)
                a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.VATT2DC, -1.25, AttenuationQuantity.Default, 0x3000, AttenuationQuantity.Raw);
                // The primary value of -1.25 V becomes -2048, stored as 16384 - 2048 = 0x3800 in
                // DAC C. The secondary is given raw as 0x3000 and lands unchanged in DAC D.
                Assert.Equal(new[] { 0x3800 << 2, 0x3000 << 2 }, State(unit, c => c.DutIf[0].Dacs[1].Dac.Skip(2).Select(v => (int)v).ToArray()));

                // IF step attenuators: 10.25 dB is code 41, sent bit-reversed, whether given in dB or raw
                a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.IFVATT1UC, 10.25, AttenuationQuantity.Decibels);
                a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.IFVATT4DC, 41, AttenuationQuantity.Raw);
                // Both attenuators hold Reversed(41), which is 148 (0x94); 10.25 dB over 41 codes
                // is 0.25 dB per step.
                Assert.Equal(new[] { Reversed(41), Reversed(41) }, State(unit, c => c.DutIf[0].StepAttenuators.ToArray()));
                a.QueryUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.IFVATT4DC, out double dB, AttenuationQuantity.Decibels);
                Assert.Equal(10.25, dB);

                // 32.0 dB, raw 256 (past 8 bits) and +1.0 V on the VATT are each refused.
                Assert.Throws<ArgumentOutOfRangeException>(() => a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.IFVATT1UC, 32.0));
                Assert.Throws<ArgumentOutOfRangeException>(() => a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.IFVATT1UC, 256, AttenuationQuantity.Raw));
                Assert.Throws<ArgumentOutOfRangeException>(() => a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.VATT3UC, 1.0));
                // the refused value leaves the VATT at maximum attenuation (0 V)
                Assert.Equal(0, State(unit, c => c.DutIf[0].Dacs[0].Dac[0]));

                // VATT1DC (third AD5734) on its secondary channel, DAC D
                a.SetVATTControllerAttenuationChannel(UpDownPowerGainControl.VATT1DC, false);
                a.GetVATTControllerAttenuationChannel(UpDownPowerGainControl.VATT1DC, out bool primary);
                Assert.False(primary);
                Assert.True(Bit(State(unit, c => c.Stored(ChannelCard.DutIfA)), VATT1DCMode));
                // The voltage then goes to DAC D of the third AD5734, and DAC C stays 0.
                a.ApplyUpDownConverterPowerGainAdjustment(UpDownPowerGainControl.VATT1DC, -1.25);
                Assert.Equal(0x3800 << 2, State(unit, c => c.DutIf[0].Dacs[2].Dac[3]));
                Assert.Equal(0, State(unit, c => c.DutIf[0].Dacs[2].Dac[2]));

                // Toggling VATT1DC returns it to primary, after which bits 10 to 14 of the
                // register all read clear.
                a.ToggleVATTControllerAttenuationChannel(UpDownPowerGainControl.VATT1DC);
                a.GetVATTControllerAttenuationChannel(UpDownPowerGainControl.VATT1DC, out primary);
                Assert.True(primary);
                Assert.Equal(0u, State(unit, c => c.Stored(ChannelCard.DutIfA)) >> 10 & 0x1F);
                // Toggling with no argument flips all five of those bits, so from all clear they
                // become 0x1F.
                a.ToggleVATTControllerAttenuationChannel();
                Assert.Equal(0x1Fu, State(unit, c => c.Stored(ChannelCard.DutIfA)) >> 10 & 0x1F);
            }
        }

        // F3
        [Fact]
        public void F3_LoopbackCompensationReachesTheAD8400()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var a = DutIf(Rig.CardWithPldroLo(driver, unit), Channel.A);
                a.PowerUp();
                a.SetRFPath(Connector.Front_IFIn, Connector.Front_IFOut, ConnectionOption.Loopback);
                // The compensation is applied with the loopback path enabled.
                a.ConfigureRFPaths(true);

                a.ApplyLoopbackDetectorTempCompensation(5200);
                a.QueryLoopbackDetectorTempCompensation(out double adj);
                Assert.Equal(5200, adj);
                // 5200 lands as wiper code 128 and reads back as 5200.
                Assert.Equal(128u, State(unit, c => c.DutIf[0].Ad8400));

                // MaximumAD8400Resistance gives code 255 and the minimum gives code 0, and one
                // past either end is refused.
                a.ApplyLoopbackDetectorTempCompensation(a.MaximumAD8400Resistance);
                Assert.Equal(255u, State(unit, c => c.DutIf[0].Ad8400));
                a.ApplyLoopbackDetectorTempCompensation(a.MinimumAD8400Resistance);
                Assert.Equal(0u, State(unit, c => c.DutIf[0].Ad8400));

                Assert.Throws<ArgumentOutOfRangeException>(() => a.ApplyLoopbackDetectorTempCompensation(a.MinimumAD8400Resistance - 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => a.ApplyLoopbackDetectorTempCompensation(a.MaximumAD8400Resistance + 1));
            }
        }

        // F4
        [Fact]
        public void F4_ABUSADCGivesTheSelectedMeasurement()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var a = DutIf(Rig.CardWithPldroLo(driver, unit), Channel.A);
                Hold(unit, ABUSMeasurements.TEMP_SENSE, 0x1234);
                Hold(unit, ABUSMeasurements.ABUS_VD_AMP3UC, 50000);
                Hold(unit, ABUSMeasurements.ABUS_P5V6_LO, 20000);
                Hold(unit, ABUSMeasurements.LO_DET_UC, 32768);

                a.QueryABUSADC(ABUSMeasurements.TEMP_SENSE, out short raw);
                // A raw read returns the code unchanged.
                Assert.Equal(0x1234, raw);
                // the same mux position on the up- and down-converter side
                a.QueryABUSADC(ABUSMeasurements.ABUS_VD_AMP3UC, out double up);
                a.QueryABUSADC(ABUSMeasurements.ABUS_P5V6_LO, out double down);
                // Voltages scale the 16-bit code to 5 V full scale, so 50000 gives about 3.8147 V.
                Assert.Equal(50000 * 5.0 / 65535, up, 9);
                Assert.Equal(20000 * 5.0 / 65535, down, 9);
                // detectors: 0-5 V spread over -4 to +5
                a.QueryABUSADC(ABUSMeasurements.LO_DET_UC, out double detector);
                // Worked example: 32768 is 2.50004 V, times 9/5 is 4.50007, and minus 4 gives
                // about 0.50007.
                Assert.Equal(32768 * 5.0 / 65535 * 9 / 5 - 4, detector, 9);

                // Sampling for 50 ms every 10 ms yields 5 samples, each equal to the held code.
                a.SampleABUSADC(ABUSMeasurements.TEMP_SENSE, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(10), out short[] samples);
                Assert.Equal(Enumerable.Repeat((short)0x1234, 5), samples);
            }
        }

        // F5
        [Fact]
        public void F5_DuplexTriggerSelectsTheCardTriggerForTheIFInOutSwitch()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var a = DutIf(Rig.CardWithPldroLo(driver, unit), Channel.A);
                Func<uint> control = () => State(unit, c => c.Stored(ChannelCard.Control));

                // Trigger C is stored as 2 in bits 18 and 19 of the control register, even before
                // any path is set.
                a.ConfigureIFInOutDuplexTrigger(ChannelCardTrigger.C);
                Assert.Equal(2u, control() >> 18 & 3);

                a.PowerUp();
                a.SetRFPath(Connector.Front_IFIn, Connector.Front_DUTInOut, ConnectionOption.IFInOutTDD);
                a.SetRFPath(Connector.Front_DUTInOut, Connector.Front_IFOut, ConnectionOption.IFInOutTDD);
                a.ConfigureRFPaths(true);
                // The TDD paths route the IF in/out switch to the card trigger at bit 17 with SW6
                // and SW4 clear, and the trigger selection survives the path change.
                Assert.Equal(new[] { true, false, false }, Bits(control(), TrigToCustIFSwitch, SW6, SW4));
                Assert.Equal(2u, control() >> 18 & 3);

                // A cast value of 4 is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => a.ConfigureIFInOutDuplexTrigger((ChannelCardTrigger)4));
            }
        }

        // F6
        [Fact]
        public void F6_ChannelGivesTheLOCardsFrequencyPlan()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var a = DutIf(Rig.CardWithPldroLo(driver, unit), Channel.A);

                // The plan comes from the card's PLDRO LO: 9000 MHz RF gives an LO of 13500 MHz
                // and an IF of 4300 MHz, with the high IF and high RF filters as transmit options.
                a.GetFrequencyPlanInformation(9000, out IFrequencyPlan plan);

                Assert.Equal(LoOscillator.PLDRO, plan.LO);
                Assert.Equal(13500u, plan.LOFrequencyMHz);
                Assert.Equal(4300u, plan.IFFrequencyMHz);
                Assert.True(plan.IsRFInRange(9000));
                Assert.Equal(new[] { ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter }, plan.TxPathOptions);
            }
        }

        // F7
        [Fact]
        public void F7_CalibrationFilesLiveInTheChannelsFolder()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var card = Rig.CardWithPldroLo(driver, unit);
                DutIf(card, Channel.A).GetCalibrationData(out ICIUChannelCalibration a);
                DutIf(card, Channel.B).GetCalibrationData(out ICIUChannelCalibration b);

                // no calibration files: the built-in values, 6000-12000 MHz only
                a.GetAlignmentValues(6000, 0, 0, out AlignmentInformation low);
                a.GetAlignmentValues(12000, 0, 0, out AlignmentInformation high);
                Assert.Equal(15.5, low.LOAtt2);
                Assert.Equal(22, low.AttenuatorSettings[UpDownPowerGainControl.IFVATT1UC].Alignment);
                Assert.Equal(3.5, high.LOAtt2);
                Assert.Equal(16, high.AttenuatorSettings[UpDownPowerGainControl.IFVATT1UC].Alignment);
                // One MHz outside either end of the built-in range throws.
                Assert.ThrowsAny<Exception>(() => a.GetAlignmentValues(5999, 0, 0, out low));
                Assert.ThrowsAny<Exception>(() => a.GetAlignmentValues(12001, 0, 0, out high));

                card.GetCalibrationStorage(out ICIUCalibrationStorageEx storage);
                // After CreateFileSystem the channel's store is valid but holds no calibration
                // yet.
                storage.CreateFileSystem();
                Assert.True(a.IsValid);
                Assert.False(a.CalibrationAvailable);

                a.WriteFile("index.txt", new byte[] { 1, 2, 3 });
                // An index file alone does not count; calibration becomes available once cal1.bin
                // is written.
                Assert.False(a.CalibrationAvailable);
                a.WriteFile("cal1.bin", new byte[] { 4, 5 });
                Assert.True(a.CalibrationAvailable);
                Assert.Equal(CalibrationStatus.Calibrated, a.CalibrationStatus);
                a.GetFiles(out string[] files);
                Assert.Equal(new[] { "cal1.bin", "index.txt" }, files.OrderBy(f => f));
                a.ReadFile("cal1.bin", out byte[] content);
                Assert.Equal(new byte[] { 4, 5 }, content);
                // Each channel keeps its own files: B sees none of A's, and its GetFiles gives
                // null rather than an empty array.
                b.GetFiles(out string[] other);
                Assert.Null(other);
                Assert.False(b.CalibrationAvailable);

                // Deleting cal1.bin leaves index.txt and returns A to Uncalibrated.
                a.DeleteFile("cal1.bin");
                a.GetFiles(out files);
                Assert.Equal(new[] { "index.txt" }, files);
                Assert.False(a.CalibrationAvailable);
                Assert.Equal(CalibrationStatus.Uncalibrated, a.CalibrationStatus);
            }
        }

        // F8
        [Fact]
        public void F8_MetricsCountPowerUpsPathEnablesAndActiveBiasIssues()
        {
            using (var unit = Rig.StartCardWithLegacyLo())
            using (var driver = Rig.NewDriver())
            {
                var a = DutIf(Rig.CardWithPldroLo(driver, unit), Channel.A);
                a.PowerUp();
                a.SetRFPath(Connector.Front_IFIn, Connector.Rear_IFOut);
                a.SetRFPath(Connector.Rear_IFIn, Connector.Front_IFOut);
                a.ConfigureRFPaths(true);
                // The first enable and disable succeed, and they count toward both PathEnables and
                // SuccessfulPathEnables.
                a.ConfigureRFPaths(false);

                // AbusCode(3.0) turns 3.0 V into the ADC code, so ABUS_VD_AMP3UC reads 3.0 V and
                // is counted as an AMP3 under-voltage issue.
                Hold(unit, ABUSMeasurements.ABUS_VD_AMP3UC, DutIfChannel.AbusCode(3.0));
                Assert.True(a.ActiveBiasUnderVoltException);
                // With the exception flag on, as it starts, the enable throws CIUVoltageException
                // naming the measurement, and the path stays off with P3V3UCRF unpowered.
                var error = Assert.Throws<CIUVoltageException>(() => a.ConfigureRFPaths(true));
                Assert.Equal("ABUS_VD_AMP3UC", error.Measurement);
                Assert.Equal(3.0, error.DetectedVoltage, 3);
                Assert.False(a.RFPathsEnabled);
                Assert.False(Bit(State(unit, c => c.Stored(ChannelCard.Power)), P3V3UCRF));

                // With the flag off, the enable goes through despite the low voltage.
                a.ActiveBiasUnderVoltException = false;
                a.ConfigureRFPaths(true);
                Assert.True(a.RFPathsEnabled);

                a.GetMetrics(out IDUTMetrics metrics);
                // Trace of the three enables: a success, a failure, then a success with the flag
                // off. Only the first counts as successful, and the two low-voltage enables count
                // as AMP3 issues, neither recovered by retries.
                Assert.Equal(1u, metrics.PowerUps);
                Assert.Equal(1u, metrics.SuccessfulPowerUps);
                Assert.Equal(3u, metrics.PathEnables);
                Assert.Equal(1u, metrics.SuccessfulPathEnables);
                Assert.Equal(2u, metrics.AMP3UnderVoltageIssues);
                Assert.Equal(0u, metrics.AMP3UnderVoltageIssuesRecoveredAfterRetries);
            }
        }
    }
}
