// Stands in for the channel card's SPI configuration flash (an N25Q256A, 32 MiB) behind
// `CHCARD:FLASH:WR?|RD?`: each request is one chip-select-framed, full-duplex transfer.
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// N25Q256A in 3-byte address mode: 0x9F id, 0x70 flag status (bit 7 ready), 0x05 status
    /// (bit 1 write enable latch), 0xB5 non-volatile configuration, 0x66/0x99 reset, 0x06/0x04
    /// write enable/disable, 0x50 clear flags, 0xC8/0xC5 extended address register (bit 0 = A24),
    /// 0x03 read, 0x02 page program (ANDs into the 256-byte page, wrapping in it), 0x20/0xD8
    /// 4 KiB/64 KiB erase. Erased bytes are 0xFF. A program or erase keeps the chip busy until the
    /// next flag status read (bit 7 clear in that read); a busy chip ignores all but 0x05 and 0x70.
    /// </summary>
    public class FlashN25Q256A
    {
        public const int Size = 32 * 1024 * 1024;
        private const int SectorSize = 64 * 1024;
        private readonly Dictionary<int, byte[]> _sectors = new Dictionary<int, byte[]>();
        private bool _writeEnabled, _resetEnabled, _busy;

        /// <summary>
        /// Extended address register (bit 0 selects the upper 16 MiB).
        /// </summary>
        public byte ExtendedAddress { get; set; }

        /// <summary>
        /// Reads bytes (tests and later models use this; the driver goes through Transfer).
        /// </summary>
        public byte[] Read(int address, int count)
        {
            var data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = this[(address + i) % Size];
            }
            return data;
        }

        /// <summary>
        /// Writes bytes as they are (no erase needed).
        /// </summary>
        public void Write(int address, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                this[(address + i) % Size] = data[i];
            }
        }

        public byte this[int address]
        {
            get { return _sectors.TryGetValue(address / SectorSize, out byte[] sector) ? sector[address % SectorSize] : (byte)0xFF; }
            set { Sector(address)[address % SectorSize] = value; }
        }

        /// <summary>
        /// Erases (sets to 0xFF) count bytes from address.
        /// </summary>
        public void Erase(int address, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if ((address + i) % SectorSize == 0 && count - i >= SectorSize)
                {
                    _sectors.Remove((address + i) / SectorSize);   // a whole sector reads as erased
                    i += SectorSize - 1;
                }
                else if (_sectors.TryGetValue((address + i) / SectorSize, out byte[] sector))
                {
                    sector[(address + i) % SectorSize] = 0xFF;
                }
            }
        }

        /// <summary>
        /// One SPI transfer: the bytes sent, giving the bytes clocked back at the same time.
        /// </summary>
        public byte[] Transfer(byte[] sent)
        {
            var reply = new byte[sent.Length];
            for (int i = 0; i < reply.Length; i++)
            {
                reply[i] = 0xFF;
            }
            if (sent.Length == 0)
            {
                return reply;
            }
            byte command = sent[0];
            int address = sent.Length >= 4 ? ((ExtendedAddress & 1) << 24 | sent[1] << 16 | sent[2] << 8 | sent[3]) : 0;
            if (_busy && command != 0x05 && command != 0x70)
            {
                return reply;
            }
            if (command != 0x99)
            {
                _resetEnabled = command == 0x66;
            }
            switch (command)
            {
                case 0x9F:
                    Fill(reply, new byte[] { 0x20, 0xBA, 0x19, 0x10 });
                    break;
                case 0x70:
                    Fill(reply, new byte[] { (byte)(_busy ? 0x00 : 0x80) });
                    _busy = false;
                    break;
                case 0x05:
                    Fill(reply, new byte[] { (byte)(_writeEnabled ? 0x02 : 0x00) });
                    break;
                case 0xB5:
                    Fill(reply, new byte[] { 0xFF, 0xFF });
                    break;
                case 0xC8:
                    Fill(reply, new byte[] { ExtendedAddress });
                    break;
                case 0x99:
                    if (_resetEnabled)
                    {
                        _writeEnabled = false;
                        ExtendedAddress = 0;
                    }
                    _resetEnabled = false;
                    break;
                case 0x06:
                    _writeEnabled = true;
                    break;
                case 0x04:
                    _writeEnabled = false;
                    break;
                case 0xC5:
                    if (_writeEnabled && sent.Length >= 2)
                    {
                        ExtendedAddress = (byte)(sent[1] & 1);
                        _writeEnabled = false;
                    }
                    break;
                case 0x03:
                    for (int i = 4; i < sent.Length; i++)
                    {
                        reply[i] = this[(address + i - 4) % Size];
                    }
                    break;
                case 0x02:
                    if (_writeEnabled && sent.Length >= 4)
                    {
                        int page = address & ~0xFF;
                        for (int i = 4; i < sent.Length; i++)
                        {
                            int at = page | ((address + i - 4) & 0xFF);
                            this[at] = (byte)(this[at] & sent[i]);
                        }
                        _writeEnabled = false;
                        _busy = true;
                    }
                    break;
                case 0x20:
                case 0xD8:
                    if (_writeEnabled && sent.Length >= 4)
                    {
                        int size = command == 0x20 ? 4096 : SectorSize;
                        Erase(address & ~(size - 1), size);
                        _writeEnabled = false;
                        _busy = true;
                    }
                    break;
            }
            return reply;
        }

        private static void Fill(byte[] reply, byte[] data)
        {
            for (int i = 1; i < reply.Length; i++)
            {
                reply[i] = data[(i - 1) % data.Length];
            }
        }

        private byte[] Sector(int address)
        {
            if (!_sectors.TryGetValue(address / SectorSize, out byte[] sector))
            {
                sector = new byte[SectorSize];
                for (int i = 0; i < sector.Length; i++)
                {
                    sector[i] = 0xFF;
                }
                _sectors[address / SectorSize] = sector;
            }
            return sector;
        }
    }
}
