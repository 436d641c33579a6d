/*
 * Checks driver logging and the rule of one live driver at a time. It covers a text log under
 * CIUDriver.LogDirectory, or under the working folder when that setting is empty, and the Log
 * event. It also checks that creating a second driver while one exists throws CIUException, while
 * a driver that failed to start or was disposed blocks nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Keysight.UXM.Platform.CIU;
using Xunit;

namespace CIU.Tests
{
    public class DriverTests
    {
        // D1
        [Fact]
        public void D1_LogsToFileAndEventAndAllowsOneDriver()
        {
            var messages = new List<string>();
            string logFile;
            // one that could not make its log folder, and one that came and went on this thread,
            // leave the next one free to start and log
            string notAFolder = Path.GetTempFileName();
            // The log folder sits under an existing file, so creating it fails with an IOException
            // subtype.
            CIUDriver.LogDirectory = Path.Combine(notAFolder, "logs");
            Assert.ThrowsAny<IOException>(() => new CIUDriver("tests", LoggingOptions.LogToTextFile));
            File.Delete(notAFolder);
            using (Rig.NewDriver())
            {
            }
            using (var driver = Rig.NewDriver(LoggingOptions.LogToTextFile, LoggingOptions.LogEvent))
            {
                driver.Log += (sender, args) => messages.Add(args.Message);
                driver.ApplicationLogEntry(LogStatus.Info, "entry {0}", 42);
                logFile = Path.Combine(CIUDriver.LogDirectory, "CIU_tests.log");
                // A second driver created while this one is alive is refused.
                Assert.Throws<CIUException>(() => new CIUDriver("second"));
                Assert.True(Rig.WaitFor(() => messages.Contains("entry 42"), 5000));
            }
            // The log file is read only after the driver has been disposed.
            Assert.Contains("entry 42", File.ReadAllText(logFile));
        }

        // D1: a log folder of "" is the working folder
        [Fact]
        public void D1_LogsBesideTheProgramWithNoLogFolder()
        {
            // A new GUID-named folder keeps the check from finding a log left by an earlier run.
            string folder = Path.Combine(Path.GetTempPath(), "ciu-tests-" + Guid.NewGuid().ToString("N"));
            string working = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            try
            {
                CIUDriver.LogDirectory = "";
                using (new CIUDriver("tests", LoggingOptions.LogToTextFile))
                {
                }
            }
            finally
            {
                // The working folder is restored before the assertion, since the current directory
                // is process-wide.
                Directory.SetCurrentDirectory(working);
            }
            Assert.True(File.Exists(Path.Combine(folder, "CIU_tests.log")));
        }
    }
}
