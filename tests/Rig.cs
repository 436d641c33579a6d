using System;
using System.IO;
using System.Net;
using System.Threading;
using CIUStandIn;
using Keysight.UXM.Platform.CIU;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CIU.Tests
{
    /// <summary>
    /// Starts stand-in units (each on its own loopback address) and drivers that log to a
    /// temporary folder.
    /// </summary>
    internal static class Rig
    {
        private static int _next = 10;

        public static IPAddress NextAddress()
        {
            return IPAddress.Parse("127.0.0." + Interlocked.Increment(ref _next));
        }

        public static Unit StartUnit(Action<Unit> configure = null)
        {
            var unit = new Unit(NextAddress());
            configure?.Invoke(unit);
            unit.Start();
            return unit;
        }

        public static CIUDriver NewDriver(params LoggingOptions[] options)
        {
            CIUDriver.LogDirectory = Path.Combine(Path.GetTempPath(), "ciu-tests-" + Guid.NewGuid().ToString("N"));
            return new CIUDriver("tests", options);
        }

        /// <summary>
        /// Waits up to the timeout for a condition that another thread makes true.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMilliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
