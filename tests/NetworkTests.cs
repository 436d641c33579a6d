using System;
using System.Linq;
using System.Net;
using CIUStandIn;
using Keysight.UXM.Platform.CIU;
using Xunit;

namespace CIU.Tests
{
    /// <summary>
    /// Jobs that need a network adapter and pings: the connectivity check, supply inhibit and
    /// reboot. They run inside the network namespace that .ci/test makes (a veth pair); the unit
    /// holds the address of one end and drops it while it power-cycles.
    /// </summary>
    public class NetworkTests
    {
        // D3
        [Fact]
        public void D3_ConnectivityCheckConnectsToUnitOnAdapterSubnet()
        {
            using (var unit = StartUnit())
            using (var driver = Rig.NewDriver())
            {
                driver.CheckNetworkConnectivity = true;

                // no adapter holds 203.0.113.0/24 and there is no route to it: refused before
                // anything is sent
                var refused = Assert.Throws<CIUException>(() => driver.CreateInstance(IPAddress.Parse("203.0.113.7")));
                Assert.Contains("adapter", refused.Message);

                using (var ciu = driver.CreateInstance(unit.Address))
                {
                    Assert.Equal(unit.Serial, ciu.Serial);
                }
            }
        }

        // D3: an address on the adapter's subnet that answers no ping is refused
        [Fact]
        public void D3_SilentAddressOnSubnetIsRefused()
        {
            byte[] silent = DriverAddress().GetAddressBytes();
            silent[3] = 254;
            using (var unit = StartUnit())
            using (var driver = Rig.NewDriver())
            {
                Assert.NotEqual(unit.Address, new IPAddress(silent));
                driver.CheckNetworkConnectivity = true;
                driver.VISAConnectionTimeoutMilliseconds = 2000;

                var refused = Assert.Throws<CIUException>(() => driver.CreateInstance(new IPAddress(silent)));
                Assert.Contains("ping", refused.Message);
            }
        }

        // D7
        [Fact]
        public void D7_InhibitSupplyWaitsForUnitAndTriggersWorkAfter()
        {
            using (var unit = StartUnit())
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                DateTime booted = unit.BootTime;

                ciu.InhibitSupply(true, 60000);
                Assert.Equal(1, unit.PowerCycles);
                Assert.True(unit.BootTime > booted);
                lock (unit.Log)
                {
                    Assert.Contains("HWCTRLSTAT:MEM:WR? 48,4,3", unit.Log);
                }

                ciu.EnableBncTriggers(true);
                ciu.ConfigureBncTrigger(BncTrigger.Trigger2, TriggerDirection.Output);
                ciu.SetBncTrigger(BncTrigger.Trigger2, true);
                Assert.Equal(1u | 1u << 9 | 1u << 17, unit.Control.Read(ControlCard.BncConfig));

                // bit 1 (inhibit) cleared, bit 0 (trigger enable) kept
                ciu.InhibitSupply(false);
                Assert.Equal(1u, unit.Control.Read(ControlCard.HouseKeeping));
                Assert.Equal(1, unit.PowerCycles);
            }
        }

        // D7: an empty LO slot's probe does not stop the re-establish, and a re-created DDS
        // session opens its interface again when it next reconnects
        [Fact]
        public void D7_InhibitSupplyWithEmptyLoSlotKeepsDdsSessionWorking()
        {
            using (var unit = StartUnit(u =>
            {
                u.LoSlots[0].Kind = LoSlotKind.Dds;
                u.LoSlots[0].Temperatures[3] = 55.25;
            }))
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                ciu.EnumerateHardware();
                var dds = (ICIUDDSLOSource)ciu.LoCards[0];

                ciu.InhibitSupply(true, 60000);
                unit.DropSessions();
                Assert.Equal(55.25, dds.ReadTemperature(3));
            }
        }

        // D7: a unit that is not back within the timeout fails the call
        [Fact]
        public void D7_InhibitSupplyFailsWhenUnitStaysDown()
        {
            using (var unit = StartUnit(u => u.PowerOffTime = TimeSpan.FromSeconds(36)))
            using (var driver = Rig.NewDriver())
            {
                driver.VISAConnectionTimeoutMilliseconds = 2000;
                using (var ciu = driver.CreateInstance(unit.Address))
                {
                    Assert.Throws<CIUException>(() => ciu.InhibitSupply(true, 31000));
                    Assert.Equal(0, unit.PowerCycles);
                }
            }
        }

        // D8
        [Fact]
        public void D8_ForceUnitRebootLogsInAgainAndQueriesWork()
        {
            using (var unit = StartUnit(u => u.BootTime = DateTime.Now.AddHours(-1)))
            using (var driver = Rig.NewDriver())
            using (var ciu = driver.CreateInstance(unit.Address))
            {
                ciu.EnableBncTriggers(true);
                ciu.ConfigureBncTrigger(BncTrigger.Trigger1, TriggerDirection.Input);

                driver.ForceUnitReboot(unit.Address, 5000);
                Assert.Equal(1, unit.PowerCycles);
                AssertLoggedInAfterReboot(unit);
                ciu.GetUpTime(out TimeSpan up);
                Assert.InRange(up, TimeSpan.Zero, TimeSpan.FromMinutes(1));
                lock (unit.Sync)
                {
                    unit.Control.BncInputs = 1;
                }
                Assert.True(ciu.QueryBncTrigger(BncTrigger.Trigger1));

                // with a power cycle the unit reboots, then goes through supply inhibit
                ciu.ForceUnitReboot(true, 5000);
                Assert.Equal(3, unit.PowerCycles);
                AssertLoggedInAfterReboot(unit);
                Assert.True(ciu.QueryBncTrigger(BncTrigger.Trigger1));
            }
        }

        /// <summary>
        /// The unit's last `reboot -f` was followed by a log-in that asked for the uptime.
        /// </summary>
        private static void AssertLoggedInAfterReboot(Unit unit)
        {
            lock (unit.Log)
            {
                int reboot = unit.Log.LastIndexOf("reboot -f");
                Assert.True(reboot >= 0);
                Assert.Contains("cat /proc/uptime", unit.Log.Skip(reboot + 1));
            }
        }

        private static Unit StartUnit(Action<Unit> configure = null)
        {
            var unit = new Unit(IPAddress.Parse(Setting("CIU_UNIT_ADDRESS")), Setting("CIU_UNIT_INTERFACE"));
            configure?.Invoke(unit);
            unit.Start();
            return unit;
        }

        private static IPAddress DriverAddress()
        {
            return IPAddress.Parse(Setting("CIU_DRIVER_ADDRESS"));
        }

        private static string Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException(name + " is not set: run the tests through .ci/test (a network namespace)");
            }
            return value;
        }
    }
}
