namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Block based flash access
    /// </summary>
    public interface IBlockFlash
    {
        /// <summary>
        /// Size of an erase block
        /// </summary>
        uint EraseBlockSize { get; }
        /// <summary>
        /// Required byte alignment of writes
        /// </summary>
        uint WriteByteAlignment { get; }
        /// <summary>
        /// Number of bytes written per chunk
        /// </summary>
        uint WriteChunkSize { get; }
        /// <summary>
        /// Word alignment
        /// </summary>
        uint WordAlignment { get; }

        /// <summary>
        /// Sizes and addresses are expected to respect EraseBlockSize, WriteByteAlignment and
        /// WordAlignment.
        /// </summary>
        void BlockErase(uint address, uint size);
        void BlockWrite(uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite);
        void BlockRead(uint address, byte[] data, uint startIndex, uint numberOfBytesToRead);
        /// <summary>
        /// Writes one 16-bit word without the write alignment rule; DataRead reads one word back.
        /// </summary>
        void UnalignedDataWrite(uint address, ushort data);
        ushort DataRead(uint address);
    }
}
