using System;
using System.Linq;
using System.Text;
using CIUStandIn;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.UXM.Platform.CIU;
using Xunit;

namespace CIU.Tests
{
    /// <summary>
    /// The unit and its control card: connect, enumerate, triggers, uptime, diagnostics, alerts
    /// and connection loss.
    /// </summary>
    public class UnitTests
    {
        // D2
        [Fact]
        public void D2_ConnectStartsFirmwareAndGivesIdentity()
        {
            // The unit starts with its firmware stopped and offering echo; connecting must launch
            // the firmware in the background and refuse the echo.
            using (var unit = Rig.StartUnit(u => { u.FirmwareRunning = false; u.OffersEcho = true; }))
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                Assert.True(unit.FirmwareRunning);
                Assert.Contains("/mnt/System.elf > /dev/null &", unit.Log);
                // the echo it offered was refused: IAC DONT ECHO
                Assert.Contains("IAC 254 1", unit.Log);
                Assert.Equal(unit.Serial, ciu.Serial);
                Assert.Equal(unit.Revision, ciu.FWRevision);
                // CreateInstance for an address that is already connected returns the same
                // instance, not a new one.
                Assert.Same(ciu, driver.CreateInstance(unit.Address));
            }
        }

        // D2: another model, or a controller revision below 1.0.1, is refused
        [Fact]
        public void D2_RefusesWrongModelAndOldFirmware()
        {
            using (var otherModel = Rig.StartUnit(u => u.Model = "E7771"))
            using (var oldFirmware = Rig.StartUnit(u => u.Revision = "1.0.0"))
            using (var driver = Rig.NewDriver())
            {
                // A different model fails with plain CIUException. Revision 1.0.0 fails with
                // CIUFWMismatchException, whose message names the revision.
                Assert.Throws<CIUException>(() => driver.CreateInstance(otherModel.Address));
                var mismatch = Assert.Throws<CIUFWMismatchException>(() => driver.CreateInstance(oldFirmware.Address));
                Assert.Contains("1.0.0", mismatch.Message);
            }
        }

        // D4
        [Fact]
        public void D4_EmptyUnitHasNoCardsAndUserLoJoinsAtNextEnumeration()
        {
            using (var unit = Rig.StartUnit())
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                // With nothing fitted, both collections are null rather than empty.
                ciu.EnumerateHardware();
                Assert.Null(ciu.ChannelCards);
                Assert.Null(ciu.LoCards);

                var lo = new UserLo();
                // AddUserDefinedLO alone leaves LoCards unchanged; the LO appears as the only
                // entry after the next EnumerateHardware.
                ciu.AddUserDefinedLO(lo);
                Assert.Null(ciu.LoCards);
                ciu.EnumerateHardware();
                Assert.Same(lo, Assert.Single(ciu.LoCards));
            }
        }

        // D5
        [Fact]
        public void D5_BncTriggersSetAndQueryTheirLines()
        {
            using (var unit = Rig.StartUnit())
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                // Querying a line before EnableBncTriggers throws.
                Assert.Throws<InvalidOperationException>(() => ciu.QueryBncTrigger(BncTrigger.Trigger3));

                ciu.EnableBncTriggers(true);
                ciu.ConfigureBncTrigger(BncTrigger.Trigger2, TriggerDirection.Output);
                ciu.SetBncTrigger(BncTrigger.Trigger2, true);
                // Bit 0 is the enable and bit 9 is Trigger2's output direction (Trigger1's is bit
                // 8, as D13 shows). Bit 17 is Trigger2's level.
                Assert.Equal(1u | 1u << 9 | 1u << 17, unit.Control.Read(ControlCard.BncConfig));

                ciu.ConfigureBncTrigger(BncTrigger.Trigger3, TriggerDirection.Input);
                lock (unit.Sync)
                {
                    // Input bit 2 belongs to Trigger3, so only Trigger3 reads high.
                    unit.Control.BncInputs = 1u << 2;
                }
                Assert.True(ciu.QueryBncTrigger(BncTrigger.Trigger3));
                Assert.False(ciu.QueryBncTrigger(BncTrigger.Trigger1));

                // Setting an input line or querying an output line throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => ciu.SetBncTrigger(BncTrigger.Trigger3, true));
                Assert.Throws<InvalidOperationException>(() => ciu.QueryBncTrigger(BncTrigger.Trigger2));
            }
        }

        // D6
        [Fact]
        public void D6_HdmiTriggersSetAndQueryTheirLines()
        {
            using (var unit = Rig.StartUnit())
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                Assert.Throws<InvalidOperationException>(() => ciu.SetHdmiTrigger(HdmiTriggerPort.Port2, HdmiTrigger.Trigger5, true));

                // Port 2's register gets bit 0 for the enable, bit 12 for Trigger5's direction and
                // bit 20 for its level. Port 1's register stays zero.
                ciu.EnableHdmiTriggers(HdmiTriggerPort.Port2, true);
                ciu.ConfigureHdmiTrigger(HdmiTriggerPort.Port2, HdmiTrigger.Trigger5, TriggerDirection.Output);
                ciu.SetHdmiTrigger(HdmiTriggerPort.Port2, HdmiTrigger.Trigger5, true);
                Assert.Equal(1u | 1u << 12 | 1u << 20, unit.Control.Read(ControlCard.Hdmi2Config));
                Assert.Equal(0u, unit.Control.Read(ControlCard.Hdmi1Config));

                lock (unit.Sync)
                {
                    // HdmiInputs[1] holds port 2's inputs. Bit 6 belongs to Trigger7, so Trigger7
                    // reads true and Trigger6 false.
                    unit.Control.HdmiInputs[1] = 1u << 6;
                }
                ciu.QueryHdmiTrigger(HdmiTriggerPort.Port2, HdmiTrigger.Trigger7, out bool state);
                Assert.True(state);
                ciu.QueryHdmiTrigger(HdmiTriggerPort.Port2, HdmiTrigger.Trigger6, out state);
                Assert.False(state);

                Assert.Throws<InvalidOperationException>(() => ciu.SetHdmiTrigger(HdmiTriggerPort.Port2, HdmiTrigger.Trigger7, true));
                Assert.Throws<InvalidOperationException>(() => ciu.QueryHdmiTrigger(HdmiTriggerPort.Port2, HdmiTrigger.Trigger5, out state));
            }
        }

        // D9
        [Fact]
        public void D9_UpTimeIsTimeSinceBoot()
        {
            var up = new TimeSpan(2, 3, 4, 5);
            // The unit booted 2 days 3 h 4 min 5 s ago. The report may exceed that by up to 30 s,
            // to allow for the time taken to connect and ask.
            using (var unit = Rig.StartUnit(u => u.BootTime = DateTime.Now - up))
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                ciu.GetUpTime(out TimeSpan reported);
                Assert.InRange(reported, up, up + TimeSpan.FromSeconds(30));
            }
        }

        // D10
        [Fact]
        public void D10_MonitorThreadDiagnostics()
        {
            using (var unit = Rig.StartUnit())
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                // By default the control card and DDS monitors are on and the channel card monitor
                // is off. A non-zero channel card poll turns that monitor on, and a zero DDS poll
                // turns the DDS monitor off. An unknown command returns null instead of throwing.
                Assert.Equal(true, Diagnose(ciu, "ControlCardMonitorThreadEnabled"));
                Assert.Equal(false, Diagnose(ciu, "ChannelCardMonitorThreadEnabled"));
                Assert.Equal(true, Diagnose(ciu, "DDSMonitorThreadEnabled"));
                ciu.ChannelCardPollFrequencyMilliseconds = 1000;
                ciu.DDSLOPollFrequencyMilliseconds = 0;
                Assert.Equal(true, Diagnose(ciu, "ChannelCardMonitorThreadEnabled"));
                Assert.Equal(false, Diagnose(ciu, "DDSMonitorThreadEnabled"));
                Assert.Null(Diagnose(ciu, "NoSuchCommand"));
            }
        }

        // D10: a unit with no cards still gives the control card's registers and empty metrics
        [Fact]
        public void D10_DiagnosticsOfAUnitWithoutCards()
        {
            using (var unit = Rig.StartUnit())
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                ciu.EnumerateHardware();
                // Even with no cards, Dump holds the control card's register names, and the metric
                // and voltage commands return empty dictionaries rather than null.
                Assert.Contains("HCS HDMI_1_T_IN", (string)Diagnose(ciu, "Dump"));
                Assert.Empty((System.Collections.IDictionary)Diagnose(ciu, "I2CMetrics"));
                Assert.Empty((System.Collections.IDictionary)Diagnose(ciu, "RRHVoltages"));
            }
        }

        // D12
        [Fact]
        public void D12_AlertsFollowTheStatusBits()
        {
            // The temperature alert bit is set before connecting. The test waits up to 15 s for
            // both the event and the flag, then swaps to a fan alert and expects the temperature
            // flag to clear.
            using (var unit = Rig.StartUnit(u => u.Control.TemperatureAlert = true))
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                int temperatureAlerts = 0, fanAlerts = 0;
                ciu.TemperatureAlert += (sender, args) => temperatureAlerts++;
                ciu.FanAlert += (sender, args) => fanAlerts++;

                Assert.True(Rig.WaitFor(() => temperatureAlerts > 0 && ciu.HasCurrentTemperatureAlert, 15000));
                Assert.False(ciu.HasCurrentFanAlert);
                Assert.Equal(0, fanAlerts);

                lock (unit.Sync)
                {
                    unit.Control.TemperatureAlert = false;
                    unit.Control.FanAlert = true;
                }
                Assert.True(Rig.WaitFor(() => fanAlerts > 0 && ciu.HasCurrentFanAlert, 10000));
                Assert.False(ciu.HasCurrentTemperatureAlert);
            }
        }

        // D13
        [Fact]
        public void D13_TriggerCallReconnectsAfterSessionsDrop()
        {
            using (var unit = Rig.StartUnit())
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                ciu.EnableBncTriggers(true);
                int opens = Opens(unit);

                // DropSessions closes the unit's sessions. The next trigger call must open a new
                // session, seen as another HWCTRLSTAT:OPEN? in the log, and the enable bit set
                // before the drop must still sit beside Trigger1's direction bit 8.
                unit.DropSessions();
                ciu.ConfigureBncTrigger(BncTrigger.Trigger1, TriggerDirection.Output);

                Assert.Equal(1u | 1u << 8, unit.Control.Read(ControlCard.BncConfig));
                Assert.True(Opens(unit) > opens);
            }
        }

        /// <summary>
        /// Sends a diagnostics command as ASCII bytes and returns whatever object the driver gives
        /// back, which may be null.
        /// </summary>
        private static object Diagnose(ICIUManagement ciu, string command)
        {
            ciu.Diagnostics(Encoding.ASCII.GetBytes(command), out object data);
            return data;
        }

        private static int Opens(Unit unit)
        {
            lock (unit.Log)
            {
                return unit.Log.Count(r => r.StartsWith("HWCTRLSTAT:OPEN?"));
            }
        }
    }
}
