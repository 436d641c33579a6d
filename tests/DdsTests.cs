using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CIUStandIn;
using Keysight.UXM.Platform.CIU;
using Xunit;

namespace CIU.Tests
{
    public class DdsTests
    {
        /// <summary>
        /// Shorthand for the oscillator selector that every Configure call and limit query below
        /// passes.
        /// </summary>
        private const LoOscillator Dds = LoOscillator.DDS;

        /// <summary>
        /// A unit with a DDS source in LO slot 1 (its EEPROM programmed).
        /// </summary>
        private static Unit DdsUnit(Action<LoSlot> configure = null)
        {
            // The slot is set up inside the StartUnit callback, and configure runs last so a test
            // can override any default set here, as L5 does with the serial field.
            return Rig.StartUnit(u =>
            {
                LoSlot slot = u.LoSlots[0];
                slot.Kind = LoSlotKind.Dds;
                // Offsets 0, 16 and 32 are where L5 and D11 read the part number, serial and board
                // revision back from.
                slot.SetEepromField(0, "E7770-66806");
                slot.SetEepromField(16, "DDS00042");
                slot.SetEepromField(32, "C");
                configure?.Invoke(slot);
            });
        }

        private static ICIUDDSLOSource Source(CIUDriver driver, Unit unit, uint pollMilliseconds = 0)
        {
            ICIUManagement ciu = driver.CreateInstance(unit.Address);
            // The poll period is set before EnumerateHardware. Tests that need no monitoring
            // events pass the default 0, L6 uses 100 ms, and the flash tests use 600000 ms (ten
            // minutes).
            ciu.DDSLOPollFrequencyMilliseconds = pollMilliseconds;
            ciu.EnumerateHardware();
            // A DDS slot enumerates as two LO cards (see D4) and the first is taken; the cast
            // throws InvalidCastException if it is not a DDS source.
            return (ICIUDDSLOSource)ciu.LoCards[0];
        }

        private static object Diagnostics(ICIUManagement ciu, string command)
        {
            // The command goes as ASCII bytes, and the returned object is a byte array, a string,
            // a bool or null depending on the command, as D11 shows.
            ciu.Diagnostics(Encoding.ASCII.GetBytes(command), out object data);
            return data;
        }

        /// <summary>
        /// Writes a small Xilinx .bit file (header fields a-d, then e with random data).
        /// </summary>
        private static string BitFile(string details, int length)
        {
            var file = new MemoryStream();
            // The fixed 13-byte preamble is written as given, before the keyed fields.
            file.Write(new byte[] { 0, 9, 0x0F, 0xF0, 0x0F, 0xF0, 0x0F, 0xF0, 0x0F, 0xF0, 0, 0, 1 }, 0, 13);
            foreach (string field in new[] { "a" + details, "b7k160t", "c2024/05/06", "d07:08:09" })
            {
                // An entry's first character is its key letter and the rest becomes the field text
                // plus a terminating zero byte, so "b7k160t" yields 6 text bytes plus the zero, 7
                // in all.
                byte[] text = Encoding.ASCII.GetBytes(field.Substring(1) + "\0");
                // Key letter, then a two-byte big-endian length whose high byte is always 0, so
                // each field's text plus its zero must stay under 256 bytes.
                file.Write(new byte[] { (byte)field[0], 0, (byte)text.Length }, 0, 3);
                file.Write(text, 0, text.Length);
            }
            // The data field 'e' carries a four-byte big-endian length with its top two bytes
            // zero, so length must fit in 16 bits; 5000 (0x1388) is written as 00 00 13 88.
            file.Write(new byte[] { (byte)'e', 0, 0, (byte)(length >> 8), (byte)length }, 0, 5);
            file.Write(RandomBytes(length), 0, length);
            // GetTempFileName creates an empty file and WriteAllBytes overwrites it; the caller
            // deletes it.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        private static byte[] RandomBytes(int length)
        {
            var data = new byte[length];
            // Seeding Random with the length repeats the bytes for equal lengths, which lets L9
            // regenerate the expected 1000 bytes instead of keeping a copy.
            new Random(length).NextBytes(data);
            return data;
        }

        // D4
        [Fact]
        public void D4_DdsCardInSlotGivesSourceAndPartner()
        {
            using (var unit = DdsUnit())
            using (var driver = Rig.NewDriver())
            {
                ICIUManagement ciu = driver.CreateInstance(unit.Address);
                ciu.EnumerateHardware();
                // One DDS slot shows up as two LO cards sharing Id 1, on channels 1 and 2, and
                // both report the slot's serial.
                Assert.Equal(2, ciu.LoCards.Length);
                Assert.All(ciu.LoCards, lo => Assert.Equal(1, lo.Data.Id));
                Assert.Equal(new[] { 1, 2 }, ciu.LoCards.Select(lo => lo.Data.Channel));
                Assert.All(ciu.LoCards, lo => Assert.Equal("DDS00042", Assert.IsAssignableFrom<ICIUDDSLOSource>(lo).Serial));
            }
        }

        // L5
        [Fact]
        public void L5_IdentityAndCalibrationStateComeFromTheCard()
        {
            using (var unit = DdsUnit(s =>
            {
                s.HardwareVersion = 5;
                s.FpgaVersion = 0x5A;
                s.SlugHardwareId = 0x77;
                s.SlugFpgaVersion = 0x19;
                s.CalibrationState = 2;  // unknown, taken as calibrated on FPGA >= 0x57
                s.SetEepromField(16, "DDS\u00FF42");  // a 0xFF inside the field is no padding
            }))
            using (var driver = Rig.NewDriver())
            {
                ICIUDDSLOSource dds = Source(driver, unit);
                // Every identity value comes straight from the slot settings above, and the serial
                // reads the inner 0xFF byte as '?'.
                Assert.Equal(new object[] { 5u, 0x5Au, 0x77u, 0x19u, "C", "DDS?42", "E7770-66806" },
                    new object[] { dds.HWRevision, dds.FPGARevision, dds.SlugHardwareID, dds.SlugFPGAVersion, dds.BoardRevision, dds.Serial, dds.PartNumber });
                Assert.Equal(DDSCalibrationStatus.Calibrated, dds.CalibrationStatus);
                // Calibrate must reach the card exactly once, as the slot's CalibrationRuns count
                // shows.
                dds.Calibrate();
                Assert.Equal(1, unit.LoSlots[0].CalibrationRuns);
            }
        }

        // L4
        [Fact]
        public void L4_ConfigureLandsInTheCardAndReadsBack()
        {
            using (var unit = DdsUnit())
            using (var driver = Rig.NewDriver())
            {
                ICIUDDSLOSource dds = Source(driver, unit);
                LoSlot slot = unit.LoSlots[0];
                // With no CalibrationState set on the slot, the source reports NotCalibrated.
                Assert.Equal(DDSCalibrationStatus.NotCalibrated, dds.CalibrationStatus);
                // The arguments are frequency in Hz, power and two attenuations in dB, as the
                // FrequencyHz, Power and Attenuation read-backs below show.
                dds.Configure(Dds, 12345678000UL, -7.0, 10.5, 3.0);
                lock (unit.Sync)
                {
                    // Both the Payload and the Current block of LO 1 must hold the new settings.
                    foreach (uint block in new[] { LoSlot.Payload, LoSlot.Current })
                    {
                        Assert.Equal(12345678000UL, slot.BlockFrequencyHz(1, block));
                        Assert.Equal(-7, slot.BlockPower(1, block));
                        // The two attenuations pack into one word. 10.5 dB puts 10 at bit 17 and
                        // the half-step flag at bit 16, and 3.0 dB puts 3 at bit 1 with bit 0
                        // clear, giving 0x150006.
                        Assert.Equal((10u << 17) | (1u << 16) | (3u << 1), slot.BlockAttenuation(1, block));
                    }
                }
                Assert.True(dds.Configured);
                Assert.Equal(12345678000UL, dds.FrequencyHz);
                Assert.Equal(-7.0, dds.Power);
                Assert.Equal(new[] { 10.5, 3.0 }, dds.Attenuation);

                // Each limit is exceeded by one step of its own: 1 Hz, 1 dB, or 0.5 dB of
                // attenuation.
                Assert.Throws<ArgumentOutOfRangeException>(() => dds.Configure(Dds, dds.GetLOMaximumFrequencyHz(Dds) + 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => dds.Configure(Dds, 2000000000UL, dds.GetLOMaximumPowerDb(Dds) + 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => dds.Configure(Dds, 2000000000UL, -5, dds.GetLOMaximumAttenuationDb(Dds) + 0.5, 0));
                // The refused calls leave the Current block as the last accepted Configure set it.
                Assert.Equal(12345678000UL, unit.LoSlots[0].BlockFrequencyHz(1, LoSlot.Current));

                // Configuring NONE parks the source, with its frequency above the DDS maximum and
                // its power at the DDS minimum.
                dds.Configure(LoOscillator.NONE);
                Assert.False(dds.Configured);
                Assert.True(slot.BlockFrequencyHz(1, LoSlot.Current) > dds.GetLOMaximumFrequencyHz(Dds));
                Assert.Equal(dds.GetLOMinimumPowerDb(Dds), slot.BlockPower(1, LoSlot.Current));
            }
        }

        // L4: firmware below the minimum
        [Fact]
        public void L4_FpgaBelowMinimumIsRefused()
        {
            using (var unit = DdsUnit(s => s.FpgaVersion = 0x56))
            using (var driver = Rig.NewDriver())
            {
                ICIUDDSLOSource dds = Source(driver, unit);
                // FPGA 0x56 is one below the 0x57 level noted in L5, and Configure refuses it with
                // CIUFWMismatchException.
                Assert.Throws<CIUFWMismatchException>(() => dds.Configure(Dds, 2000000000UL));
            }
        }

        // L3
        [Fact]
        public void L3_DdsFrequencyPlan()
        {
            using (var unit = DdsUnit())
            using (var driver = Rig.NewDriver())
            {
                ICIUDDSLOSource dds = Source(driver, unit);
                dds.GetFrequencyPlanInformation(9000, out IFrequencyPlan plan);
                Assert.Equal(Dds, plan.LO);
                Assert.True(plan.RFStartFrequencyMHz <= 9000 && 9000 <= plan.RFStopFrequencyMHz);
                Assert.Equal(plan.LOFrequencyMHz - plan.RFCentreFrequencyMHz, plan.IFFrequencyMHz);
                // 3000 MHz has no DDS plan, so the call throws NotSupportedException instead of
                // returning one.
                Assert.Throws<NotSupportedException>(() => dds.GetFrequencyPlanInformation(3000, out plan));
            }
        }

        // L6
        [Fact]
        public void L6_MonitoringFollowsTheCard()
        {
            using (var unit = DdsUnit(s => s.Temperatures[3] = 55.25))
            using (var driver = Rig.NewDriver())
            {
                // A 100 ms poll period lets the over-limit and lock events arrive well within the
                // 5 s wait below.
                ICIUDDSLOSource dds = Source(driver, unit, 100);
                LoSlot slot = unit.LoSlots[0];
                Assert.True(dds.FrequencyReferenceDetected);
                Assert.Equal(55.25, dds.ReadTemperature(3));

                var overLimit = new List<ushort>();
                var lockChanges = new List<bool>();
                // The handlers may run off the test thread, so each list is locked both when it is
                // filled and when the wait reads it.
                dds.TemperatureOverLimit += (sender, sensor, temperature) => { lock (overLimit) overLimit.Add(sensor); };
                dds.ReferenceLockStateChanged += (sender, locked) => { lock (lockChanges) lockChanges.Add(locked); };
                lock (unit.Sync)
                {
                    // A reading equal to MaximumOperatingTemperature counts as over the limit,
                    // while sensor 3 at 55.25 must not fire.
                    slot.Temperatures[5] = dds.MaximumOperatingTemperature;
                    slot.ReferenceLocked = false;
                }
                Assert.True(Rig.WaitFor(() => { lock (overLimit) lock (lockChanges) return overLimit.Contains(5) && lockChanges.Contains(false); }, 5000));
                Assert.DoesNotContain((ushort)3, overLimit);
                Assert.False(dds.FrequencyReferenceDetected);

                dds.SetReferenceMode(DDSReferenceConnectorMode.Reference100MHz);
                // Reference100MHz is written to the card's clock-out register as 2, and the mode
                // reads back.
                Assert.Equal(2u, slot.ClockOutWrites.Last());
                Assert.Equal(DDSReferenceConnectorMode.Reference100MHz, dds.ReferenceConnectorMode);
            }
        }

        // L6: a host whose culture writes decimals with a comma reads the same temperature
        [Fact]
        public void L6_TemperatureUnderACommaDecimalCulture()
        {
            // The culture is saved first and restored in finally, so later tests on this thread
            // keep the original.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            using (var unit = DdsUnit(s => s.Temperatures[3] = 55.25))
            using (var driver = Rig.NewDriver())
            {
                ICIUDDSLOSource dds = Source(driver, unit);
                try
                {
                    // de-DE writes 55.25 as "55,25", yet the reading must still come back as
                    // 55.25, so the temperature does not depend on the thread culture.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    Assert.Equal(55.25, dds.ReadTemperature(3));
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        // L6 and C6 (D7, D8): DDS and channel-card monitor polls that meet the unit switched off go on
        [Fact]
        public void L6_MonitorPollsGoOnWhileTheUnitIsAway()
        {
            using (var unit = DdsUnit())
            using (var driver = Rig.NewDriver())
            {
                lock (unit.Sync)
                {
                    // A channel card is fitted under the lock so that the channel-card monitor has
                    // something to poll.
                    unit.FitChannelCard(1);
                }
                ICIUManagement ciu = driver.CreateInstance(unit.Address);
                ciu.DDSLOPollFrequencyMilliseconds = 100;
                // Both monitors poll every 100 ms, so the 1 s outage spans about ten polls that
                // find the unit gone.
                ciu.ChannelCardPollFrequencyMilliseconds = 100;
                ciu.EnumerateHardware();
                var dds = (ICIUDDSLOSource)ciu.LoCards[0];
                int clockChanges = 0, lockChanges = 0;
                // Interlocked counters, because the handlers run on the monitors' threads rather
                // than the test thread.
                ciu.ChannelCards.Single().ClockStatusChanged += (sender, args) => Interlocked.Increment(ref clockChanges);
                dds.ReferenceLockStateChanged += (sender, locked) => Interlocked.Increment(ref lockChanges);

                unit.Stop();
                Thread.Sleep(1000);
                unit.Start();
                lock (unit.Sync)
                {
                    // The states change only after Start, so any event can come only from polls
                    // made after the outage.
                    unit.ChannelCards[0].ClockLocked = false;
                    unit.LoSlots[0].ReferenceLocked = false;
                }
                // both monitors still poll after the outage
                Assert.True(Rig.WaitFor(() => clockChanges > 0 && lockChanges > 0, 3000));
            }
        }

        // L7
        [Fact]
        public void L7_PermutingBitAndScaleRegister()
        {
            // Both addresses are offsets from LoSlot.ChannelA + LoSlot.Wyvern in the slot's
            // memory.
            const uint demodulation = LoSlot.ChannelA + LoSlot.Wyvern + 0x41A, scale = LoSlot.ChannelA + LoSlot.Wyvern + 0x3A5;
            // The demodulation register is preset to 0xA0 so the test can see that permuting
            // changes only bit 0.
            using (var unit = DdsUnit(s => s.WriteMemory(demodulation, 0xA0)))
            using (var driver = Rig.NewDriver())
            {
                ICIUDDSLOSource dds = Source(driver, unit);
                LoSlot slot = unit.LoSlots[0];
                dds.UpdatePhaseNoisePermuting(true);
                // Enabling sets bit 0 (0xA0 becomes 0xA1) and disabling clears it again, keeping
                // the other bits; the status query reads the bit back.
                Assert.Equal(0xA1u, slot.ReadMemory(demodulation));
                Assert.True(dds.QueryPhaseNoicePermutingStatus());
                dds.UpdatePhaseNoisePermuting(false);
                Assert.Equal(0xA0u, slot.ReadMemory(demodulation));
                Assert.False(dds.QueryPhaseNoicePermutingStatus());
                dds.UpdateScaleRegister(0x1234);
                Assert.Equal(0x1234u, slot.ReadMemory(scale));
            }
        }

        // D11
        [Fact]
        public void D11_EepromIdentityBeforeEnumeration()
        {
            using (var unit = DdsUnit())
            using (var driver = Rig.NewDriver())
            {
                // EnumerateHardware is not called yet, because these EEPROM diagnostics answer
                // only before enumeration, as the end of this test checks.
                ICIUManagement ciu = driver.CreateInstance(unit.Address);
                byte[] eeprom = unit.LoSlots[0].Eeprom;

                // The arguments are slot, hex offset and hex bytes: offset 10 is byte 16, the
                // serial field, and four bytes are written.
                Diagnostics(ciu, "DDSEEPROM_WRITE 1,10,41FF4243");
                Assert.Equal(new byte[] { 0x41, 0xFF, 0x42, 0x43 }, eeprom.Skip(16).Take(4));
                Assert.Equal(eeprom.Skip(16).Take(8), (byte[])Diagnostics(ciu, "DDSEEPROM_READ 1,10,08"));
                // The serial now reads 'A', then the 0xFF shown as '?', then 'B' and 'C', then the
                // untouched "0042" of "DDS00042".
                Assert.Equal("A?BC0042", Diagnostics(ciu, "DDSEEPROM_QUERY_SERIAL 1"));

                // Each tuple holds a field name, its EEPROM offset and a new value. UPDATE returns
                // true and writes the ASCII at that offset, and QUERY returns the value.
                foreach (var field in new[] { Tuple.Create("SERIAL", 16, "SN-777"), Tuple.Create("PART", 0, "P-1"), Tuple.Create("REVISION", 32, "R9") })
                {
                    Assert.Equal(true, Diagnostics(ciu, string.Format("DDSEEPROM_UPDATE_{0} 1,{1}", field.Item1, field.Item3)));
                    Assert.Equal(field.Item3, Encoding.ASCII.GetString(eeprom, field.Item2, field.Item3.Length));
                    Assert.Equal(field.Item3, Diagnostics(ciu, "DDSEEPROM_QUERY_" + field.Item1 + " 1"));
                }

                // WIPE fills every byte with 0xFF. Slot 2 holds no DDS card, so there WIPE returns
                // false and READ and QUERY return null.
                Assert.Equal(true, Diagnostics(ciu, "DDSEEPROM_WIPE 1"));
                Assert.All(eeprom, b => Assert.Equal(0xFF, b));
                Assert.Equal(false, Diagnostics(ciu, "DDSEEPROM_WIPE 2"));
                Assert.Null(Diagnostics(ciu, "DDSEEPROM_READ 2,00,10"));
                Assert.Null(Diagnostics(ciu, "DDSEEPROM_QUERY_SERIAL 2"));

                ciu.EnumerateHardware();
                // After enumeration the same query throws CIUException.
                Assert.Throws<CIUException>(() => Diagnostics(ciu, "DDSEEPROM_QUERY_SERIAL 1"));
            }
        }

        // L8
        [Fact]
        public void L8_FirmwareGoesToTheLoFlashAndValidates()
        {
            // The two images differ only in their design field and their data length, 5000 and
            // 3000 bytes.
            string slug = BitFile("top_DualWyvern;UserID=0X1", 5000), carrier = BitFile("Lo_Carrier;UserID=0X2", 3000);
            try
            {
                using (var unit = DdsUnit())
                using (var driver = Rig.NewDriver())
                {
                    // A 600000 ms poll period (ten minutes) keeps the monitor poll from coming due
                    // during the flash work.
                    ICIUDDSLOSource dds = Source(driver, unit, 600000);
                    LoSlot slot = unit.LoSlots[0];
                    dds.UpdateFirmware(slug, DDSFirmwareUpdate.Slug);
                    dds.UpdateFirmware(carrier, DDSFirmwareUpdate.Carrier);
                    byte[] slugImage = File.ReadAllBytes(slug), carrierImage = File.ReadAllBytes(carrier);
                    lock (unit.Sync)
                    {
                        // The slug image lands at offset 0 of the slug flash, and the carrier
                        // image at 0x400000 of the primary flash.
                        Assert.Equal(slugImage, slot.SlugFlash.Read(0, slugImage.Length));
                        Assert.Equal(carrierImage, slot.PrimaryFlash.Read(0x400000, carrierImage.Length));
                    }
                    dds.ValidateFirmware(slug, DDSFirmwareUpdate.Slug);
                    dds.ValidateFirmware(carrier, DDSFirmwareUpdate.Carrier);

                    lock (unit.Sync)
                    {
                        slot.SlugFlash[4000] ^= 0x10;  // in the image's second read chunk
                        slot.PrimaryFlash[0x400000 + 100] ^= 0x01;
                    }
                    // Validation compares the flash with the file and throws FlashException on the
                    // flipped bytes.
                    Assert.Throws<FlashException>(() => dds.ValidateFirmware(slug, DDSFirmwareUpdate.Slug));
                    Assert.Throws<FlashException>(() => dds.ValidateFirmware(carrier, DDSFirmwareUpdate.Carrier));
                    // Offering the slug image as a Carrier update is refused with
                    // ArgumentException.
                    Assert.Throws<ArgumentException>(() => dds.UpdateFirmware(slug, DDSFirmwareUpdate.Carrier));
                }
            }
            finally
            {
                // The temp files are deleted whether or not the assertions passed.
                File.Delete(slug);
                File.Delete(carrier);
            }
        }

        // L9
        [Fact]
        public void L9_CalibrationDataGoesToTheSlugFlashAndValidates()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, RandomBytes(1000));
            try
            {
                using (var unit = DdsUnit())
                using (var driver = Rig.NewDriver())
                {
                    ICIUDDSLOSource dds = Source(driver, unit, 600000);
                    LoSlot slot = unit.LoSlots[0];
                    // The calibration data goes to the slug flash at 0x700000.
                    dds.UpdateCalibrationData(file);
                    lock (unit.Sync)
                    {
                        Assert.Equal(RandomBytes(1000), slot.SlugFlash.Read(0x700000, 1000));
                    }
                    dds.ValidateCalibrationData(file);
                    lock (unit.Sync)
                    {
                        // Flipping the top bit of the last byte, offset 999, must make validation
                        // fail.
                        slot.SlugFlash[0x700000 + 999] ^= 0x80;
                    }
                    Assert.Throws<FlashException>(() => dds.ValidateCalibrationData(file));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
