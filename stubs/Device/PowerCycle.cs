// Stands in for the unit's power cycle (`reboot -f` on the telnet shell, or the supply inhibit bit
// in the housekeeping register): the unit closes every session, drops off the network for a few
// seconds, then boots with its registers at power-on values.
namespace CIUStandIn
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    public partial class Unit
    {
        private readonly object _powerCycleLock = new object();
        private Thread _powerCycle;

        /// <summary>
        /// Prefix length of the address on its interface (the unit removes and re-adds it).
        /// </summary>
        public int PrefixLength { get; set; } = 24;

        /// <summary>
        /// How long the unit stays off the network while it power-cycles.
        /// </summary>
        public TimeSpan PowerOffTime { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// How many power cycles the unit has finished.
        /// </summary>
        public int PowerCycles { get; private set; }

        partial void RebootForced()
        {
            BeginPowerCycle();
        }

        partial void HouseKeepingWritten(uint offset, uint value)
        {
            if (offset == ControlCard.HouseKeeping && (value & 2) != 0)
            {
                BeginPowerCycle();
            }
        }

        /// <summary>
        /// Power-cycles on a background thread, so that the request that caused it gets its reply.
        /// </summary>
        private void BeginPowerCycle()
        {
            lock (_powerCycleLock)
            {
                if (_powerCycle != null && _powerCycle.IsAlive)
                {
                    return;
                }
                _powerCycle = new Thread(PowerCycle) { IsBackground = true, Name = "StandInPowerCycle" };
                _powerCycle.Start();
            }
        }

        /// <summary>
        /// Waits for a power cycle under way to finish (the unit is back on its address).
        /// </summary>
        private void WaitForPowerCycle()
        {
            Thread cycle;
            lock (_powerCycleLock)
            {
                cycle = _powerCycle;
            }
            if (cycle != null && cycle != Thread.CurrentThread)
            {
                cycle.Join();
            }
        }

        private void PowerCycle()
        {
            try
            {
                // let the reply to the request that caused it go out first
                Thread.Sleep(300);
                if (InterfaceName == null)
                {
                    DropSessions();
                    return;
                }
                lock (_listeners)
                {
                    _listeners.ForEach(l => l.Stop());
                    _listeners.Clear();
                }
                DropSessions();
                string address = Address + "/" + PrefixLength;
                RunIp("addr del " + address + " dev " + InterfaceName);
                Thread.Sleep(PowerOffTime);
                RunIp("addr add " + address + " dev " + InterfaceName);
                lock (Sync)
                {
                    Control.Reset();
                    foreach (var card in ChannelCards)
                    {
                        card?.Reset();
                    }
                    BootTime = DateTime.Now;
                    PowerCycles++;
                }
                Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Unit stand-in: power cycle failed: {0}", e);
            }
        }

        private static void RunIp(string arguments)
        {
            var start = new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (var ip = Process.Start(start))
            {
                string error = ip.StandardError.ReadToEnd();
                ip.WaitForExit();
                if (ip.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.Format("ip {0}: {1}", arguments, error.Trim()));
                }
            }
        }
    }
}
