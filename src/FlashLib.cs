/*
 * Combines IBlockFlash calls into retried read, erase, write and verify sequences. Each retrying
 * helper makes retries + 1 attempts, retries only on FlashException or ProtocolException, and
 * rethrows the last one; any other exception ends the call at once. WriteEraseVerify widens a
 * write that does not cover whole erase blocks, reading the partly covered edge blocks first so
 * that erasing them keeps their other bytes.
 */
using System;

namespace Keysight.UXM.Platform.CIU
{
    internal class FlashLib
    {
        /// <summary>
        /// With retries 0 this is a single BlockRead, and the break ends the loop after the first
        /// attempt that succeeds.
        /// </summary>
        public static void Read(IBlockFlash flash, uint address, byte[] data, uint startIndex,
                                uint numberOfBytesToRead, uint retries = 0)
        {
            for (uint retry = 0; retry < retries + 1; retry++)
            {
                try
                {
                    flash.BlockRead(address, data, startIndex, numberOfBytesToRead);
                }
                catch (FlashException)
                {
                    if (retry < retries)
                        continue;
                    else
                        throw;
                }
                catch (ProtocolException)
                {
                    if (retry < retries)
                        continue;
                    else
                        throw;
                }

                break;
            }
        }

        /// <summary>
        /// Erases the covering sectors and then writes, with no retry or verify.
        /// </summary>
        public static void BlockWriteErase(IBlockFlash flash, uint address, byte[] data, uint startIndex,
                                            uint numberOfBytesToWrite)
        {
            flash.BlockErase(address, numberOfBytesToWrite);
            flash.BlockWrite(address, data, startIndex, numberOfBytesToWrite);
        }

        public static void BlockErase(IBlockFlash flash, uint address, uint numberOfBytesToWrite)
        {
            flash.BlockErase(address, numberOfBytesToWrite);
        }

        /// <summary>
        /// Writes data while keeping every other byte in the erase blocks it touches. A
        /// block-aligned request is erased, written and optionally verified as it stands; otherwise
        /// the touched blocks are rebuilt in memory and rewritten whole.
        /// </summary>
        public static void WriteEraseVerify(IBlockFlash flash, uint address, byte[] data, uint startIndex,
                                            uint numberOfBytesToWrite, uint retries, bool verifyData = true)
        {
            // Example with 0x40000 blocks: address 0x41000 and 0x1000 bytes set leadEdge, with
            // start and end sector both 1. The single block is then read, patched and rewritten.
            // With leadEdge the end sector is that of the last byte, so 0x3F000 bytes from 0x41000
            // also end in sector 1.
            bool leadEdge = address % flash.EraseBlockSize != 0;
            uint startSector = address / flash.EraseBlockSize;
            uint endSector = (address + numberOfBytesToWrite - (leadEdge ? 1u : 0u)) / flash.EraseBlockSize;
            bool hangoverEdge;

            // hangoverEdge marks a final block that is only partly covered and is not already read
            // as the lead block. Without leadEdge, the end sector is that of the byte after the
            // range: address 0 with 0x1000 bytes gives sectors 0 and 0, so block 0 is read,
            // whereas exactly 0x40000 bytes end on a boundary in sector 1 and take the aligned
            // path.
            if (leadEdge)
                hangoverEdge = (address + numberOfBytesToWrite) % flash.EraseBlockSize != 0 &&
                               !(startSector == endSector);
            else
                hangoverEdge = (address + numberOfBytesToWrite) % flash.EraseBlockSize != 0 ||
                               startSector == endSector;

            // If data is aligned return
            if (!leadEdge && !hangoverEdge)
            {
                // Receives only the verify readback of the aligned write.
                byte[] readData = new byte[numberOfBytesToWrite];
                for (uint retry = 0; retry < retries + 1; retry++)
                {
                    try
                    {
                        flash.BlockErase(address, numberOfBytesToWrite);
                        flash.BlockWrite(address, data, startIndex, numberOfBytesToWrite);
                        if (verifyData)
                            VerifyRead(flash, address, readData, 0, numberOfBytesToWrite, data, startIndex);
                    }
                    catch (FlashException)
                    {
                        if (retry < retries)
                            continue;
                        else
                            throw;
                    }
                    catch (ProtocolException)
                    {
                        if (retry < retries)
                            continue;
                        else
                            throw;
                    }

                    break;
                }

                return;
            }


            // in this case need to read edges and do a read/modify/erase/write/verify
            uint writeAddress = address;
            uint editDataIndex = 0;
            uint numBytesToWrite = numberOfBytesToWrite;
            uint hangoverAddress = 0;
            uint hangoverWriteBytes = 0;

            if (leadEdge)
            {
                // The rebuilt range starts at the lead block, and caller data lands editDataIndex
                // bytes into it.
                writeAddress = startSector * flash.EraseBlockSize;
                editDataIndex = address - writeAddress;
            }

            if (hangoverEdge)
            {
                hangoverAddress = endSector * flash.EraseBlockSize;
                // This value is used as the offset of the last block inside editData. For example,
                // 0x40000 bytes from 0x41000 end off a boundary in sector 2, so block 2 is read
                // into editData at 0x40000.
                hangoverWriteBytes = (endSector - startSector) * flash.EraseBlockSize;
            }

            // The rebuilt range covers every block from the start sector to the end sector; blocks
            // between the edges start as zeros and are entirely overwritten by caller data.
            numBytesToWrite = (endSector - startSector + 1) * flash.EraseBlockSize;
            var editData = new byte[numBytesToWrite];
            byte[] readBackData = null;
            if (verifyData)
                readBackData = new byte[numBytesToWrite];

            // Edge blocks are read once, with their own retries, before the rewrite loop, and
            // every rewrite attempt reuses the same editData.
            if (leadEdge)
                Read(flash, writeAddress, editData, 0, flash.EraseBlockSize, retries);
            if (hangoverEdge)
                Read(flash, hangoverAddress, editData, hangoverWriteBytes, flash.EraseBlockSize, retries);

            uint dataIndex = startIndex;
            // Caller bytes overwrite the edge contents from editDataIndex for numberOfBytesToWrite
            // bytes.
            for (uint i = editDataIndex; i < numberOfBytesToWrite + editDataIndex; i++)
                editData[i] = data[dataIndex++];

            for (uint retry = 0; retry < retries + 1; retry++)
            {
                try
                {
                    BlockWriteErase(flash, writeAddress, editData, 0, numBytesToWrite);
                    if (verifyData)
                        VerifyRead(flash, writeAddress, readBackData, 0, numBytesToWrite, editData, 0);
                }
                catch (FlashException)
                {
                    if (retry < retries)
                        continue;
                    else
                        throw;
                }
                catch (ProtocolException)
                {
                    if (retry < retries)
                        continue;
                    else
                        throw;
                }

                break;
            }
        }


        /// <summary>
        /// Reads back and throws FlashException at the first differing byte; the reported index
        /// counts from the start of the read, not from either array.
        /// </summary>
        private static void VerifyRead(IBlockFlash flash, uint address, byte[] data, uint startIndex,
                                       uint numberOfBytesToRead, byte[] verifyData, uint verifyStartIndex)
        {
            flash.BlockRead(address, data, startIndex, numberOfBytesToRead);
            for (int i = 0; i < numberOfBytesToRead; i++)
                if (data[i + startIndex] != verifyData[i + verifyStartIndex])
                    throw new FlashException(string.Format("VerifyRead Error at index: {0}.  0x{1:X} != 0x{2:X}.",
                                                            i, data[i + startIndex], verifyData[i + verifyStartIndex]));
        }

        /// <summary>
        /// Works like VerifyRead, but every byte must read 0xFF, the value expected after an erase.
        /// </summary>
        private static void VerifyErased(IBlockFlash flash, uint address, byte[] data, uint startIndex,
                                         uint numberOfBytesToRead)
        {
            flash.BlockRead(address, data, startIndex, numberOfBytesToRead);
            for (int i = 0; i < numberOfBytesToRead; i++)
                if (data[i + startIndex] != 0xff)
                    throw new FlashException(string.Format("VerifyErased Error at index: {0}.  0x{1:X} != 0xFF.",
                                                            i, data[i + startIndex]));
        }

        /// <summary>
        /// Erases, optionally checks that the range reads 0xFF, writes, and then always checks the
        /// readback, repeating all four steps on each retry. verifyData is the buffer for both
        /// checks. A start off an erase-block boundary throws a plain Exception before any attempt
        /// is made.
        /// </summary>
        public static void BlockWriteEraseDoubleVerify(IBlockFlash flash, uint address, byte[] data, uint startIndex,
                                                       uint numberOfBytesToWrite, uint retries, bool verifyErase = true)
        {
            bool leadEdge = address % flash.EraseBlockSize != 0;

            if (leadEdge)
                throw new Exception("BlockWriteEraseDoubleVerify not block aligned at start");

            byte[] verifyData = new byte[numberOfBytesToWrite];
            for (uint retry = 0; retry < retries + 1; retry++)
            {
                try
                {
                    flash.BlockErase(address, numberOfBytesToWrite);
                    if (verifyErase)
                        VerifyErased(flash, address, verifyData, 0, numberOfBytesToWrite);
                    flash.BlockWrite(address, data, startIndex, numberOfBytesToWrite);
                    VerifyRead(flash, address, verifyData, 0, numberOfBytesToWrite, data, startIndex);
                }
                catch (FlashException)
                {
                    if (retry < retries)
                        continue;
                    throw;
                }
                catch (ProtocolException)
                {
                    if (retry < retries)
                        continue;
                    throw;
                }

                break;
            }
        }


        /// <summary>
        /// A single read-and-compare over dataToConfirm.Length bytes with no retry; any mismatch
        /// throws FlashException.
        /// </summary>
        public static void BlockValidateFlashData(IBlockFlash flash, uint address, byte[] dataToConfirm)
        {
            byte[] readData = new byte[dataToConfirm.Length];
            VerifyRead(flash, address, readData, 0, (uint)dataToConfirm.Length, dataToConfirm, 0);
        }
    }
}
