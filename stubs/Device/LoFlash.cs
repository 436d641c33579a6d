// Stands in for the DDS LO card's two flash parts (primary and slug) that the card's mailbox
// drives: NOR flash erased to 0xFF and programmed by AND, with a small read-id geometry.
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A NOR flash part: 16 MiB (read-id capacity code 0x18), stored sparsely.
    /// </summary>
    public class LoFlash
    {
        public const uint Size = 16 << 20, CapacityCode = 0x18;
        private const uint Chunk = 4096;
        private readonly Dictionary<uint, byte[]> _chunks = new Dictionary<uint, byte[]>();

        public LoFlash(uint pageSize, uint eraseSize, bool bigEndianWords)
        {
            PageSize = pageSize;
            EraseSize = eraseSize;
            BigEndianWords = bigEndianWords;
        }

        public uint PageSize { get; }

        public uint EraseSize { get; }

        /// <summary>
        /// The part's interface puts the first flash byte in a word's top byte (the slug's does).
        /// </summary>
        public bool BigEndianWords { get; }

        /// <summary>
        /// A flash byte; tests read and change the image through it.
        /// </summary>
        public byte this[uint address]
        {
            get { return _chunks.TryGetValue(address / Chunk, out byte[] chunk) ? chunk[address % Chunk] : (byte)0xFF; }
            set { Writable(address)[address % Chunk] = value; }
        }

        public byte[] Read(uint address, int count)
        {
            var data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = this[address + (uint)i];
            }
            return data;
        }

        /// <summary>
        /// Erases whole blocks from an aligned address; false when out of range or not aligned.
        /// </summary>
        internal bool Erase(uint address, uint blocks)
        {
            if (address % EraseSize != 0 || (ulong)address + (ulong)blocks * EraseSize > Size)
            {
                return false;
            }
            for (uint a = address; a < address + blocks * EraseSize; a++)
            {
                this[a] = 0xFF;
            }
            return true;
        }

        /// <summary>
        /// Programs bytes (each can only clear bits); false when out of range.
        /// </summary>
        internal bool Program(uint address, byte[] data)
        {
            if ((ulong)address + (ulong)data.Length > Size)
            {
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                this[address + (uint)i] &= data[i];
            }
            return true;
        }

        internal bool InRange(uint address, uint count)
        {
            return (ulong)address + count <= Size;
        }

        /// <summary>
        /// Bytes packed into payload words in the interface's byte order, and back.
        /// </summary>
        internal uint Word(byte[] data, int index)
        {
            return BigEndianWords
                ? (uint)(data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3])
                : BitConverter.ToUInt32(data, index);
        }

        internal void Unpack(uint word, byte[] data, int index)
        {
            for (int i = 0; i < 4; i++)
            {
                data[index + i] = (byte)(BigEndianWords ? word >> (24 - 8 * i) : word >> (8 * i));
            }
        }

        private byte[] Writable(uint address)
        {
            if (!_chunks.TryGetValue(address / Chunk, out byte[] chunk))
            {
                chunk = new byte[Chunk];
                for (int i = 0; i < chunk.Length; i++)
                {
                    chunk[i] = 0xFF;
                }
                _chunks[address / Chunk] = chunk;
            }
            return chunk;
        }
    }

    public partial class LoSlot
    {
        public const uint FlashFailure = 0x800, OpcodeInvalid = 0x10000;

        /// <summary>
        /// Primary flash (commands 0x10-0x12, geometry by read-id 0x17): 256-byte pages, 1 KiB blocks.
        /// </summary>
        public LoFlash PrimaryFlash { get; } = new LoFlash(256, 1024, false);

        /// <summary>
        /// Slug flash (commands 0x13-0x15): 256-byte pages and erase blocks, byte-swapped words.
        /// </summary>
        public LoFlash SlugFlash { get; } = new LoFlash(256, 256, true);

        /// <summary>
        /// Runs a mailbox command with the channel's parameters (+0 address, +4 block count,
        /// +8 page count) and payload buffer; gives 0 or the error code.
        /// </summary>
        private uint FlashCommand(uint channelBase, uint command)
        {
            LoFlash flash = command >= 0x13 && command <= 0x15 ? SlugFlash : PrimaryFlash;
            uint address = ReadMemory(channelBase), payload = channelBase + Payload;
            uint length = ReadMemory(channelBase + 8) * flash.PageSize;
            switch (command)
            {
                case 0x10:
                case 0x13:
                    return flash.Erase(address, ReadMemory(channelBase + 4)) ? 0 : FlashFailure;
                case 0x11:
                case 0x14:
                    var data = new byte[length];
                    for (int i = 0; i < length; i += 4)
                    {
                        flash.Unpack(ReadMemory(payload + (uint)i), data, i);
                    }
                    return flash.Program(address, data) ? 0 : FlashFailure;
                case 0x12:
                case 0x15:
                    if (!flash.InRange(address, length))
                    {
                        return FlashFailure;
                    }
                    byte[] read = flash.Read(address, (int)length);
                    for (int i = 0; i < length; i += 4)
                    {
                        _memory[payload + (uint)i] = flash.Word(read, i);
                    }
                    return 0;
                case 0x17:
                    var id = new byte[16];
                    id[0] = 0x20;
                    id[1] = 0xBA;
                    id[3] = (byte)LoFlash.CapacityCode;
                    BitConverter.GetBytes(flash.PageSize).CopyTo(id, 8);
                    BitConverter.GetBytes(flash.EraseSize / flash.PageSize).CopyTo(id, 12);
                    for (int i = 0; i < 16; i += 4)
                    {
                        _memory[payload + (uint)i] = BitConverter.ToUInt32(id, i);
                    }
                    return 0;
                default:
                    return OpcodeInvalid;
            }
        }
    }
}
