// Stands in for the channel card's I2C buses: the Xilinx AXI I2C controller (register level, as
// XilinxI2C.cs drives it) with the AD7747 temperature sensor or a TPS2483 hot-swap monitor behind it.
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A chip on an I2C bus: a transfer is Start (address matched), data bytes, Stop.
    /// </summary>
    public abstract class I2cDevice
    {
        private bool _pointerSet;

        public abstract byte Address { get; }

        /// <summary>
        /// Register pointer (the first byte of a write transfer).
        /// </summary>
        public byte Pointer { get; protected set; }

        /// <summary>
        /// Address phases the chip leaves unacknowledged (busy) before it answers again.
        /// </summary>
        public int Refusals { get; set; }

        internal void Start(bool read)
        {
            _pointerSet = read;
        }

        internal void Receive(byte data)
        {
            if (!_pointerSet)
            {
                Pointer = data;
                _pointerSet = true;
                PointerWritten();
            }
            else
            {
                WriteData(data);
            }
        }

        internal virtual void Stop()
        {
        }

        /// <summary>
        /// The next byte a read transfer clocks out.
        /// </summary>
        internal abstract byte Send();

        protected virtual void PointerWritten()
        {
        }

        protected abstract void WriteData(byte data);
    }

    /// <summary>
    /// AD7747 (address 0x48): status at 0 (bit 1 clear when a conversion is ready), the 24-bit
    /// temperature code at 0x04-0x06 (T = code / 2048 - 4096), a write of pointer 0xBF resets it.
    /// </summary>
    public class Ad7747 : I2cDevice
    {
        private readonly byte[] _registers = new byte[0x20];

        public override byte Address => 0x48;

        /// <summary>
        /// Die temperature in degrees C.
        /// </summary>
        public double Celsius { get; set; } = 25.0;

        public bool ConversionReady { get; set; } = true;

        /// <summary>
        /// Configuration (0x0A) and VT setup (0x08) as the driver left them.
        /// </summary>
        public byte Register(int pointer)
        {
            return _registers[pointer];
        }

        internal override byte Send()
        {
            byte value;
            uint code = (uint)Math.Round((Celsius + 4096) * 2048);
            switch (Pointer)
            {
                case 0x00:
                    value = (byte)(ConversionReady ? 0 : 0x02);
                    break;
                case 0x04:
                    value = (byte)(code >> 16);
                    break;
                case 0x05:
                    value = (byte)(code >> 8);
                    break;
                case 0x06:
                    value = (byte)code;
                    break;
                default:
                    value = Pointer < _registers.Length ? _registers[Pointer] : (byte)0;
                    break;
            }
            Pointer++;
            return value;
        }

        protected override void PointerWritten()
        {
            if (Pointer == 0xBF)
            {
                Array.Clear(_registers, 0, _registers.Length);
            }
        }

        protected override void WriteData(byte data)
        {
            if (Pointer < _registers.Length)
            {
                _registers[Pointer] = data;
            }
            Pointer++;
        }
    }

    /// <summary>
    /// TPS2483 (address 0x40): 16-bit registers, MSB first. Shunt (2.5 uV/bit), bus (1.25 mV/bit)
    /// and current (shunt x calibration / 2048) follow BusVolts and ShuntVolts while its head is
    /// powered (ChannelCardRrhHeads.cs) and read 0 while it is not; the alert (active
    /// low in the card's hot-swap register) is on when mask/enable bit 14 is set and the shunt
    /// falls below the alert limit, or while AlertHeld.
    /// </summary>
    public partial class Tps2483 : I2cDevice
    {
        public const ushort DefaultConfiguration = 0x41A7;
        private readonly Dictionary<byte, ushort> _registers = new Dictionary<byte, ushort>();
        private int _dataBytes;
        private ushort _data;

        public Tps2483()
        {
            ResetRegisters();
        }

        public override byte Address => 0x40;

        /// <summary>
        /// Bus voltage while the head is powered.
        /// </summary>
        public double BusVolts { get; set; }

        /// <summary>
        /// Voltage across the shunt while the head is powered (set it below the alert limit to pull the head).
        /// </summary>
        public double ShuntVolts { get; set; }

        /// <summary>
        /// Holds the alert on whatever the registers say (a head whose alert line is stuck).
        /// </summary>
        public bool AlertHeld { get; set; }

        public bool Alert
        {
            get { return AlertHeld || (Register(6) & 0x4000) != 0 && (short)Register(1) < (short)Register(7); }
        }

        /// <summary>
        /// A register as the driver reads it.
        /// </summary>
        public ushort Register(byte pointer)
        {
            switch (pointer)
            {
                case 1:
                    return (ushort)(short)Math.Round(HeadShuntVolts / 0.0000025);
                case 2:
                    return (ushort)Math.Round(HeadBusVolts / 0.00125);
                case 4:
                    return (ushort)((short)Register(1) * Register(5) / 2048);
                case 6:
                    return (ushort)(Stored(6) | 0x0008);    // conversion ready
                case 0xFF:
                    return 0x2260;
                default:
                    return Stored(pointer);
            }
        }

        internal override byte Send()
        {
            ushort value = Register(Pointer);
            return (byte)(_dataBytes++ % 2 == 0 ? value >> 8 : value);
        }

        internal override void Stop()
        {
            _dataBytes = 0;
        }

        protected override void PointerWritten()
        {
            _dataBytes = 0;
        }

        protected override void WriteData(byte data)
        {
            _data = (ushort)(_data << 8 | data);
            if (++_dataBytes % 2 == 0)
            {
                if (Pointer == 0 && (_data & 0x8000) != 0)
                {
                    ResetRegisters();
                }
                else
                {
                    _registers[Pointer] = _data;
                }
            }
        }

        private ushort Stored(byte pointer)
        {
            return _registers.TryGetValue(pointer, out ushort value) ? value : (ushort)0;
        }

        private void ResetRegisters()
        {
            _registers.Clear();
            _registers[0] = DefaultConfiguration;
        }
    }

    /// <summary>
    /// A Xilinx AXI IIC core in standard mode, register offsets from its base: 0x1C GIE, 0x20 ISR,
    /// 0x28 IER, 0x40 soft reset, 0x100 control, 0x104 status, 0x108 TX FIFO, 0x10C RX FIFO,
    /// 0x118 RX occupancy, 0x120 RX threshold, 0x128-0x144 timing. ISR bits 2 (TX FIFO empty),
    /// 3 (RX FIFO full) and 4 (bus not busy) are live conditions; bits 0 (arbitration lost) and
    /// 1 (NACK) latch until cleared by writing them back.
    /// </summary>
    public class AxiI2cController
    {
        private const uint Gie = 0x1C, Isr = 0x20, Ier = 0x28, SoftReset = 0x40, Control = 0x100, StatusRegister = 0x104,
            TxFifo = 0x108, RxFifo = 0x10C, RxOccupancy = 0x118, RxThreshold = 0x120;
        private const uint Enable = 1 << 0, TxFifoReset = 1 << 1, Master = 1 << 2, Transmit = 1 << 3, RepeatedStart = 1 << 5;
        private readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>();
        private readonly Queue<byte> _tx = new Queue<byte>();
        private readonly Queue<byte> _rx = new Queue<byte>();
        private uint _latched;
        private bool _busy, _addressed, _reading, _stopPending, _repeatedStartPending;

        public AxiI2cController(uint baseOffset, I2cDevice device)
        {
            Base = baseOffset;
            Device = device;
        }

        public uint Base { get; }

        public I2cDevice Device { get; }

        /// <summary>
        /// Transfers the chip acknowledged (address matched) since power-on.
        /// </summary>
        public int Transfers { get; private set; }

        public bool Holds(uint offset)
        {
            return offset >= Base && offset < Base + 0x200;
        }

        public uint Read(uint register)
        {
            switch (register)
            {
                case Isr:
                    CompletePendingStop();
                    return _latched | (_tx.Count == 0 ? 1u << 2 : 0) | (_rx.Count > Stored(RxThreshold) ? 1u << 3 : 0) | (_busy ? 0 : 1u << 4);
                case StatusRegister:
                    CompletePendingStop();
                    return (_busy ? 1u << 2 : 0) | (_rx.Count == 0 ? 1u << 6 : 0) | (_tx.Count == 0 ? 1u << 7 : 0);
                case RxFifo:
                    return ReadRx();
                case RxOccupancy:
                    return _rx.Count == 0 ? 0 : (uint)_rx.Count - 1;
                default:
                    return Stored(register);
            }
        }

        public void Write(uint register, uint value)
        {
            switch (register)
            {
                case Isr:
                    _latched &= ~value;
                    break;
                case SoftReset:
                    if (value == 0xA)
                    {
                        Stop();
                        _registers.Clear();
                        _tx.Clear();
                        _latched = 0;
                        _repeatedStartPending = false;
                    }
                    break;
                case Control:
                    ControlWritten(value);
                    break;
                case TxFifo:
                    TxWritten((byte)value);
                    break;
                case StatusRegister:
                case RxFifo:
                case RxOccupancy:
                    break;
                default:
                    _registers[register] = value;
                    break;
            }
        }

        private uint Stored(uint register)
        {
            return _registers.TryGetValue(register, out uint value) ? value : 0;
        }

        private void ControlWritten(uint value)
        {
            uint old = Stored(Control);
            _registers[Control] = value;
            if ((value & TxFifoReset) != 0)
            {
                _tx.Clear();
            }
            if ((value & Enable) == 0)
            {
                Stop();
                return;
            }
            if ((old & Master) == 0 && (value & Master) != 0 && _tx.Count > 0)
            {
                _busy = true;
                Address(_tx.Dequeue());
            }
            else if ((old & Master) != 0 && (value & Master) == 0 && _busy && !(_reading && _rx.Count > 0))
            {
                // stop once the byte being sent has gone (or at once, seen at the next status read)
                _stopPending = true;
            }
            if ((old & RepeatedStart) == 0 && (value & RepeatedStart) != 0 && _busy)
            {
                _repeatedStartPending = true;
            }
        }

        private void TxWritten(byte data)
        {
            if (!_busy)
            {
                _tx.Enqueue(data);
                return;
            }
            if (_repeatedStartPending)
            {
                _repeatedStartPending = false;
                Address(data);
                return;
            }
            if (_addressed && !_reading)
            {
                Device.Receive(data);
            }
            if (_stopPending)
            {
                Stop();
            }
        }

        private uint ReadRx()
        {
            byte data = _rx.Count > 0 ? _rx.Dequeue() : (byte)0;
            if (_busy && _addressed && _reading)
            {
                if ((Stored(Control) & Master) != 0)
                {
                    _rx.Enqueue(Device.Send());
                }
                else
                {
                    Stop();
                }
            }
            return data;
        }

        private void Address(byte address)
        {
            _rx.Clear();
            _reading = (address & 1) != 0;
            _addressed = (address >> 1) == Device.Address;
            if (_addressed && Device.Refusals > 0)
            {
                Device.Refusals--;
                _addressed = false;
            }
            if (!_addressed)
            {
                _latched |= 1u << 1;
                return;
            }
            Transfers++;
            Device.Start(_reading);
            if (_reading)
            {
                _rx.Enqueue(Device.Send());
            }
        }

        private void CompletePendingStop()
        {
            if (_stopPending)
            {
                Stop();
            }
        }

        private void Stop()
        {
            if (_addressed)
            {
                Device.Stop();
            }
            _busy = _addressed = _reading = _stopPending = false;
            _rx.Clear();
        }
    }
}
