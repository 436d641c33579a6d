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
        // a loopback subnet of its own for each test process, so that test runs can overlap
        private static readonly string _subnet = string.Format("127.{0}.{1}.", new Random().Next(1, 255), new Random().Next(0, 255));
        private static int _next = 1;

        public static IPAddress NextAddress()
        {
            return IPAddress.Parse(_subnet + Interlocked.Increment(ref _next));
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
