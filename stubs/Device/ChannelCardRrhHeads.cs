// Stands in for the channel card's two remote radio heads as the card sees them: head power
// (head register bit 0) feeding the head's TPS2483 readings and alert, the head modem's register
// file and the copy of a head calibration file.
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;

    public partial class ChannelCard
    {
        private readonly HeadModem[] _modems = { new HeadModem(), new HeadModem() };
        private readonly HeadCalibrationCopy[] _calibrationCopies = { new HeadCalibrationCopy(), new HeadCalibrationCopy() };

        /// <summary>
        /// The modems of head A and B (`:MODEM:...` channel 0 and 1).
        /// </summary>
        public HeadModem[] Modems
        {
            get { return _modems; }
        }

        /// <summary>
        /// The calibration file copies of head A and B (`RRH1:CALFile:READ?` and `RRH2:...`).
        /// </summary>
        public HeadCalibrationCopy[] CalibrationCopies
        {
            get { return _calibrationCopies; }
        }

        /// <summary>
        /// Whether a head (HeadA or HeadB register) has its power on (bit 0).
        /// </summary>
        public bool HeadPowered(uint headRegister)
        {
            return (Stored(headRegister) & 1) != 0;
        }

        partial void Written(uint offset, uint value)
        {
            HotSwapA.WatchAlert();
            HotSwapB.WatchAlert();
        }
    }

    public partial class Tps2483
    {
        private readonly Func<bool> _headPowered = () => true;

        /// <summary>
        /// A hot-swap monitor in front of a head: it reads BusVolts and ShuntVolts (a powered head
        /// drawing 0.3 A through the 40 mOhm shunt unless a test changes them) while the head is
        /// powered, and 0 while it is not.
        /// </summary>
        public Tps2483(Func<bool> headPowered) : this()
        {
            _headPowered = headPowered;
            BusVolts = 12.0;
            ShuntVolts = 0.012;
        }

        private double HeadBusVolts
        {
            get { return _headPowered() ? BusVolts : 0; }
        }

        private double HeadShuntVolts
        {
            get { return _headPowered() ? ShuntVolts : 0; }
        }

        private bool _alerting;

        /// <summary>
        /// Times the alert came on, as seen after each write to the card (head power or the
        /// chip's registers).
        /// </summary>
        public int AlertsRaised { get; private set; }

        internal void WatchAlert()
        {
            if (Alert && !_alerting)
            {
                AlertsRaised++;
            }
            _alerting = Alert;
        }
    }

    /// <summary>
    /// A head's modem (CC1201 register space): registers read back what was written, a burst
    /// covering consecutive addresses.
    /// </summary>
    public class HeadModem
    {
        public Dictionary<int, byte> Registers { get; } = new Dictionary<int, byte>();

        /// <summary>
        /// What `:MODEM:WAIT?` answers (4 RX done, 2 TX done, 1 timed out); null: the awaited
        /// direction is done.
        /// </summary>
        public uint? WaitAnswer { get; set; }

        /// <summary>
        /// Every wait asked for: (rx, timeout).
        /// </summary>
        public List<Tuple<bool, int>> Waits { get; } = new List<Tuple<bool, int>>();

        public byte[] Read(int register, int length)
        {
            var data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                Registers.TryGetValue(register + i, out data[i]);
            }
            return data;
        }

        public void Write(int register, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                Registers[register + i] = data[i];
            }
        }

        internal uint Wait(bool rx, int timeout)
        {
            Waits.Add(Tuple.Create(rx, timeout));
            return WaitAnswer ?? (rx ? 4u : 2u);
        }
    }

    /// <summary>
    /// A head calibration file copy: what the last start asked for and the status text the unit
    /// reports.
    /// </summary>
    public class HeadCalibrationCopy
    {
        public const string Idle = "IDLE", InProgress = "IN PROGRESS";

        /// <summary>
        /// Flash offset of the last start (null before any).
        /// </summary>
        public uint? Offset { get; set; }

        public string Uri { get; set; }

        /// <summary>
        /// Checksum of the last start (null when it had none).
        /// </summary>
        public string Checksum { get; set; }

        /// <summary>
        /// Status text: Idle, InProgress after a start, or what a test sets.
        /// </summary>
        public string Status { get; set; } = Idle;

        internal void Start(uint offset, string uri, string checksum)
        {
            Offset = offset;
            Uri = uri;
            Checksum = checksum;
            Status = InProgress;
        }
    }
}
