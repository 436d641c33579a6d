using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CIUStandIn;
using Keysight.UXM.Platform.CIU;
using Xunit;

namespace CIU.Tests
{
    /// <summary>
    /// Channel-card flash jobs against the stand-in's N25Q256A: FPGA image update and check (C7),
    /// calibration storage (C8), the serial from settings.xml (C1).
    /// </summary>
    public class FlashTests : IDisposable
    {
        // the file system's header at 8 MiB, its cluster table after 256 bytes, 1 KiB clusters
        // in groups of four (one 4 KiB erase block) from the next erase block
        private const int FieldImage = 0x400000, FileSystem = 0x800000, Table = FileSystem + 256;

        /// <summary>
        /// A driver of its own over the unit, with the card as a caller finds it after
        /// enumeration. The card's monitor thread runs with a long period: the flash jobs suspend
        /// it, which takes a timeout's wait when it does not run.
        /// </summary>
        private static void WithCard(Unit unit, Action<ICIUChannelCard> use)
        {
            using (var driver = Rig.NewDriver())
            {
                var management = driver.CreateInstance(unit.Address);
                management.ChannelCardPollFrequencyMilliseconds = 600000;
                management.EnumerateHardware();
                use(management.ChannelCards.Single());
            }
        }

        private static ICIUCalibrationStorageEx Storage(ICIUChannelCard card)
        {
            card.GetCalibrationStorage(out ICIUCalibrationStorageEx storage);
            return storage;
        }

        private readonly List<string> _temporary = new List<string>();

        public void Dispose()
        {
            foreach (var path in _temporary)
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                File.Delete(path);
            }
        }

        private string TempFile(byte[] content)
        {
            string path = Path.GetTempFileName();
            _temporary.Add(path);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A Xilinx .bit file: two counted sections, fields a-d (null-terminated text with a
        /// 16-bit big-endian length), then field e (32-bit big-endian length) with the data.
        /// </summary>
        private static byte[] BitFile(byte[] data)
        {
            var file = new MemoryStream();
            Action<int, int> number = (value, bytes) =>
            {
                for (int i = bytes - 1; i >= 0; i--)
                {
                    file.WriteByte((byte)(value >> (8 * i)));
                }
            };
            number(9, 2);
            file.Write(new byte[] { 0x0F, 0xF0, 0x0F, 0xF0, 0x0F, 0xF0, 0x0F, 0xF0, 0x00 }, 0, 9);
            number(1, 2);
            foreach (var field in new[] { "a top;UserID=0XFFFFFFFF", "b 7k70tfbg676", "c 2024/03/05", "d 11:22:33" })
            {
                file.WriteByte((byte)field[0]);
                number(field.Length - 1, 2);
                file.Write(Encoding.ASCII.GetBytes(field.Substring(2) + "\0"), 0, field.Length - 1);
            }
            file.WriteByte((byte)'e');
            number(data.Length, 4);
            file.Write(data, 0, data.Length);
            return file.ToArray();
        }

        private static byte[] Pattern(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        // C7
        [Fact]
        public void C7_UpdateFPGAWritesTheBitFileAndValidateFPGAImageChecksIt()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1)))
            {
                var flash = unit.ChannelCards[0].Flash;
                byte[] field = BitFile(Pattern(3000, 1)), golden = BitFile(Pattern(5000, 2));
                string fieldPath = TempFile(field), goldenPath = TempFile(golden), textPath = TempFile(Encoding.ASCII.GetBytes("not a bit file\n"));
                flash.Write(FieldImage + 4096, new byte[] { 0x12 });   // past the field image's erase block

                WithCard(unit, card =>
                {
                    card.UpdateFPGA(fieldPath);
                    card.UpdateFPGA(goldenPath, false);

                    // the whole file, padded with zeros to the 4 KiB erase block
                    Assert.Equal(field.Concat(new byte[4096 - field.Length]), flash.Read(FieldImage, 4096));
                    Assert.Equal(golden.Concat(new byte[8192 - golden.Length]), flash.Read(0, 8192));
                    Assert.Equal(0x12, flash[FieldImage + 4096]);
                    card.ValidateFPGAImage(fieldPath);
                    card.ValidateFPGAImage(goldenPath, false);
                    Assert.Throws<FlashException>(() => card.ValidateFPGAImage(fieldPath, false));

                    flash[FieldImage + 100] ^= 0x10;
                    Assert.Throws<FlashException>(() => card.ValidateFPGAImage(fieldPath));
                    card.ValidateFPGAImage(goldenPath, false);

                    Assert.ThrowsAny<Exception>(() => card.UpdateFPGA(textPath));
                    Assert.Equal(field[100] ^ 0x10, flash[FieldImage + 100]);
                });
            }
        }

        // C8
        [Fact]
        public void C8_CalibrationFilesOnTheFlashAreWrittenListedReadAndDeleted()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1)))
            {
                byte[] first = Pattern(1500, 3), second = Pattern(200, 4), third = Pattern(700, 5);
                string secondPath = TempFile(second), readPath = TempFile(new byte[0]);

                WithCard(unit, card =>
                {
                    var storage = Storage(card);
                    Assert.False(storage.IsValid);

                    storage.CreateFileSystem();
                    Assert.True(storage.IsValid);
                    storage.WriteFile("first.cal", first);
                    storage.WriteFile("second.cal", secondPath);

                    storage.GetFiles(out string[] files);
                    Assert.Equal(new[] { "first.cal", "second.cal" }, files.OrderBy(f => f));
                    storage.ReadFile("first.cal", out byte[] content);
                    Assert.Equal(first, content);
                    storage.ReadFile("second.cal", readPath);
                    Assert.Equal(second, File.ReadAllBytes(readPath));
                    Assert.Throws<CIUException>(() => storage.WriteFile("first.cal", third));
                    storage.WriteFile("first.cal", third, true);
                    storage.DeleteFile("second.cal");
                    Assert.Throws<CIUException>(() => storage.DeleteFile("second.cal"));
                });

                // a driver that reads the stand-in's flash afresh finds the folders and the files
                WithCard(unit, card =>
                {
                    var storage = Storage(card);
                    Assert.True(storage.IsValid);
                    storage.GetFiles(out string[] files);
                    Assert.Equal(new[] { "first.cal" }, files);
                    storage.ReadFile("first.cal", out byte[] content);
                    Assert.Equal(third, content);
                });
            }
        }

        // C8: the rules of CreateFileSystem on a flash that holds one, and the range it erases
        [Fact]
        public void C8_CreateFileSystemOverExistingDataNeedsReinstallOrWipe()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1)))
            {
                var flash = unit.ChannelCards[0].Flash;
                WithCard(unit, card =>
                {
                    var storage = Storage(card);
                    storage.CreateFileSystem();
                    storage.WriteFile("kept.cal", Pattern(10, 6));
                    flash.Write(FileSystem - 1, new byte[] { 0x34 });
                    flash.Write(FlashN25Q256A.Size - 1, new byte[] { 0x56 });   // last byte of the upper 16 MiB

                    Assert.Throws<CIUException>(() => storage.CreateFileSystem());
                    storage.GetFiles(out string[] files);
                    Assert.Equal(new[] { "kept.cal" }, files);

                    storage.CreateFileSystem(FileSystemOptions.Reinstall);
                    Assert.True(storage.IsValid);
                    storage.GetFiles(out files);
                    Assert.Null(files);

                    storage.CreateFileSystem(FileSystemOptions.WipeFlash);
                    Assert.False(storage.IsValid);
                    Assert.Equal(0x34, flash[FileSystem - 1]);
                    Assert.Equal(Enumerable.Repeat((byte)0xFF, 4096), flash.Read(FileSystem, 4096));
                    Assert.Equal(0xFF, flash[FlashN25Q256A.Size - 1]);
                });
            }
        }

        // C8: deleting a file reclaims whole erase groups of freed clusters once enough of them
        // gather in one erase block of the table, in each such block, and keeps a group whose
        // last cluster holds a live file
        [Fact]
        public void C8_ReclaimingFreedClustersKeepsAFileInTheLastClusterOfAGroup()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1)))
            {
                var flash = unit.ChannelCards[0].Flash;
                WithCard(unit, card =>
                {
                    var storage = Storage(card);
                    storage.CreateFileSystem();   // clusters 0-3: root, Calibration, ChannelA, ChannelB
                    foreach (var name in new[] { "4", "5", "6", "7" })
                    {
                        storage.WriteFile(name, Encoding.ASCII.GetBytes(name));
                    }
                    storage.DeleteFile("4");
                    storage.DeleteFile("5");
                });
                // 192 groups of freed clusters (8-775) reach the cleanup threshold of the table's
                // first erase block, and 205 groups (1920-2739) that of its second
                flash.Write(Table + 2 * 8, new byte[2 * 4 * 192]);
                flash.Write(FileSystem + 4096, new byte[2 * 4 * 205]);

                WithCard(unit, card =>
                {
                    var storage = Storage(card);
                    storage.DeleteFile("6");

                    Assert.Equal(Enumerable.Repeat((byte)0xFF, 2 * 4 * 192), flash.Read(Table + 2 * 8, 2 * 4 * 192));
                    Assert.Equal(Enumerable.Repeat((byte)0xFF, 2 * 4 * 205), flash.Read(FileSystem + 4096, 2 * 4 * 205));
                    storage.ReadFile("7", out byte[] content);
                    Assert.Equal("7", Encoding.ASCII.GetString(content));
                });
                WithCard(unit, card =>
                {
                    Storage(card).ReadFile("7", out byte[] content);
                    Assert.Equal("7", Encoding.ASCII.GetString(content));
                });
            }
        }

        // C8
        [Fact]
        public void C8_PCLocationStoresFilesInTheFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ciu-cal-" + Guid.NewGuid().ToString("N"));
            byte[] content = Pattern(300, 7);
            _temporary.Add(folder);
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1)))
            {
                WithCard(unit, card =>
                {
                    var storage = Storage(card);
                    storage.PCPath = folder;

                    storage.SetLocation(FileSystemLocation.PC);
                    storage.CreateFileSystem();
                    storage.WriteFile("pc.cal", content);

                    Assert.True(storage.IsValid);
                    Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "Calibration", "pc.cal")));
                    Assert.True(Directory.Exists(Path.Combine(folder, "Calibration", "ChannelA")));
                    Assert.True(Directory.Exists(Path.Combine(folder, "Calibration", "ChannelB")));
                    storage.ReadFile("pc.cal", out byte[] back);
                    Assert.Equal(content, back);

                    // a listed entry names the file as ReadFile and DeleteFile take it
                    storage.GetFiles(out string[] files);
                    Assert.Equal(new[] { "pc.cal" }, files);
                    storage.DeleteFile(files[0]);
                    Assert.False(File.Exists(Path.Combine(folder, "Calibration", "pc.cal")));
                });
            }
        }

        // C1
        [Fact]
        public void C1_SerialComesFromSettingsXmlAtTheNextEnumeration()
        {
            using (var unit = Rig.StartUnit(u => u.FitChannelCard(1).Serial = "IDN000001"))
            {
                WithCard(unit, card =>
                {
                    var storage = Storage(card);
                    storage.CreateFileSystem();
                    storage.WriteFile("settings.xml", Encoding.ASCII.GetBytes("<settings><ciu><channelcard serial=\"MY12345678\"/></ciu></settings>"));
                    Assert.Equal("IDN000001", card.Serial);
                });

                WithCard(unit, card =>
                {
                    Assert.Equal("MY12345678", card.Serial);
                    // no serial attribute: the card's own serial
                    Storage(card).WriteFile("settings.xml", Encoding.ASCII.GetBytes("<settings><ciu><channelcard/></ciu></settings>"), true);
                });

                WithCard(unit, card => Assert.Equal("IDN000001", card.Serial));
            }
        }
    }
}
