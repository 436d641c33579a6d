// Stands in for the unit (a chassis with a controller, channel cards and LO slots), which is not
// available here: HiSLIP on <address>:4880 and telnet on <address>:23, answered from a model of the
// unit's registers and chips. Run as `CIUStandIn <address> [interface]` or host it in-process.
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public partial class Unit : IDisposable
    {
        public const string Manufacturer = "Keysight Technologies";
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<TcpClient> _connections = new List<TcpClient>();

        public Unit(IPAddress address, string interfaceName = null)
        {
            Address = address;
            InterfaceName = interfaceName;
            Control = new ControlCard(this);
        }

        /// <summary>
        /// Held while a request is answered or a test changes the model.
        /// </summary>
        public object Sync { get; } = new object();

        public IPAddress Address { get; }

        /// <summary>
        /// Interface that holds the address (the unit removes it while it power-cycles), or null.
        /// </summary>
        public string InterfaceName { get; }

        public ControlCard Control { get; }

        public string Model { get; set; } = "E7770";
        public string Serial { get; set; } = "MY00012345";
        public string Revision { get; set; } = "1.2.3";

        /// <summary>
        /// When the unit booted (telnet `uptime` and `/proc/uptime` count from it).
        /// </summary>
        public DateTime BootTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Whether the firmware process (/mnt/System.elf) runs; clear it to have the driver start it.
        /// </summary>
        public bool FirmwareRunning { get; set; } = true;

        /// <summary>
        /// Process id of the firmware process while it runs.
        /// </summary>
        public int FirmwarePid { get; set; } = 612;

        /// <summary>
        /// Every request the unit answered, in order (HiSLIP text, telnet command lines and options).
        /// </summary>
        public List<string> Log { get; } = new List<string>();

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CIUStandIn <address> [interface]");
                Environment.Exit(2);
            }
            using (var unit = new Unit(IPAddress.Parse(args[0]), args.Length > 1 ? args[1] : null))
            {
                unit.Control.BncLoopback = true;
                unit.FitChannelCard(1);
                unit.FitChannelCard(2);
                unit.LoSlots[0].Kind = LoSlotKind.Legacy;
                unit.LoSlots[1].Kind = LoSlotKind.Dds;
                unit.LoSlots[1].SetEepromField(0, "E7770-66806");
                unit.LoSlots[1].SetEepromField(16, "MY00054321");
                unit.LoSlots[1].SetEepromField(32, "A");
                unit.Start();
                Console.WriteLine("Unit stand-in listening on {0} (HiSLIP 4880, telnet 23) with two channel cards, a legacy LO and a DDS LO; a cable joins BNC 1 and 2; Ctrl+C ends it", unit.Address);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            Listen(4880, ServeHiSlip);
            Listen(23, ServeTelnet);
        }

        public void Stop()
        {
            WaitForPowerCycle();
            lock (_listeners)
            {
                _listeners.ForEach(l => l.Stop());
                _listeners.Clear();
            }
            DropSessions();
        }

        /// <summary>
        /// Closes every open HiSLIP and telnet connection.
        /// </summary>
        public void DropSessions()
        {
            lock (_connections)
            {
                _connections.ForEach(c => c.Close());
                _connections.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        internal void Record(string request)
        {
            lock (Log)
            {
                Log.Add(request);
            }
        }

        private void Listen(int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(Address, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    lock (_connections)
                    {
                        _connections.Add(client);
                    }
                    new Thread(() =>
                    {
                        try
                        {
                            serve(client);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            client.Close();
                            lock (_connections)
                            {
                                _connections.Remove(client);
                            }
                        }
                    }) { IsBackground = true, Name = "StandIn" + port }.Start();
                }
            }) { IsBackground = true, Name = "StandInListen" + port }.Start();
        }
    }
}
