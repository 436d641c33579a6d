using System;
using System.Diagnostics;
using Keysight.HiSlip.Client;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Class for controlling the flash memory device
    /// </summary>
    internal class FlashN25Q256A : FlashSpiBase, IBlockFlash
    {
        #region Static Defines

        private object _sync;
        
        private byte[] _enableDisableMemoryCmdBuffer;

        // N25Q256A command definitions
        private const byte CMD_READ_FLASH = 0x03;
        private const byte CMD_WRITE_DISABLE = 0x04;
        private const byte CMD_READ_STATUS_BYTE = 0x05;
        private const byte CMD_WRITE_ENABLE = 0x06;
        private const byte CMD_CLEAR_STATUS_FLAG_BYTE = 0x50;
        private const byte CMD_READ_STATUS_FLAG_BYTE = 0x70;
        private const byte CMD_READ_NON_VOL_CONFIG = 0xB5;
        private const byte CMD_ENTER4BYTE_ADDRESSING = 0xB7;
        private const byte CMD_EXIT4BYTE_ADDRESSING = 0xE9;
        private const byte CMD_ERASE_SUBSECTOR = 0x20;
        private const byte CMD_ERASE_SECTOR = 0xD8;
        private const byte CMD_QUAD_FAST_READ_FLASH = 0xEB;
        private const byte CMD_4BYTE_PAGE_PROGRAM = 0x12;
        private const byte CMD_PAGE_PROGRAM = 0x02;
        private const byte CMD_WRITE_EXTENDED_ADDRESS_REGISTER = 0xC5;
        private const byte CMD_READ_EXTENDED_ADDRESS_REGISTER = 0xC8;

        private const byte CMD_RESET_ENABLE = 0x66;
        private const byte CMD_RESET_MEMORY = 0x99;

        private const byte REG_STATUS_WRITE_ENABLE_LATCH_BIT = (1 << 1);

        private const byte REG_EXTENDED_ADDRESS_A24 =  (1 << 0);

        // N25Q256A numeric definitions
        private const uint SUBSECTOR_SIZE = 4096;
        private const uint PAGE_SIZE = 256;
        private const uint SECTOR_SIZE = 65536;
        private const uint RW_CHUNK_SIZE = 128;

        // Kind of overly verbose without the ability to have expandable selection, just log IO functions at verbose level
        private const TraceEventType TRACE_IO_LEVEL = TraceEventType.Verbose;
        private const TraceEventType TRACE_INFO_LEVEL = TraceEventType.Information;

        #endregion

        #region Private Properties

        private bool CheckedExtendedRegisterStatus { get; set; }
        private bool UsingExtendedRegister { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">hardware device used for communication</param>
        public FlashN25Q256A(XilinxFlashSPI device) : base(device)
        {
            _sync = new object();
            _enableDisableMemoryCmdBuffer = new byte[256];
            CheckedExtendedRegisterStatus = false; // Assume first state:
            UsingExtendedRegister = false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Helper function to set the current state of the extended address register
        /// </summary>
        /// <param name="address"></param>
        /// <param name="addressBuffer"></param>
        /// <param name="addressIndex"></param>
        /// <returns></returns>
        private bool SetExtendedAddressMode(UInt32 address, ref byte[] addressBuffer, int addressIndex)
        {
            // One lock guards the check-then-write of the shared extended address register and the
            // cached flags, so two callers cannot interleave a register switch.
            lock (_sync)
            {
                bool usingAddressBitA24 = false; // A24 bit is used to extend past 0x00FF_FFFF addressing
                bool forceStatusCheck = false; // Force a re-loading of the extended address register status
                byte[] commandBuffer = new byte[2];    // [0:0xFF]

                // The extended address register only applies in 3-byte mode; in 4-byte mode the
                // top address byte is sent directly in the command.
                if (Use4ByteAddressing) // 3-byte + 8-bit bank address addressing and 4-byte addressing need a little bit of a different approach on cmds
                {
                    throw new FlashException("SetExtendedAddressMode() cannot be used if 4-byte addressing mode is in use!");
                }

                // Example: 0x0123_4567 sets A24, and only the low 24 bits 0x23, 0x45, 0x67 go into
                // the command; 0x00FF_FFFF and below keep the register at zero.
                if (address >= 0x0100_0000) // Anything past 0x00FF_FFFF needs the higher bit A24 set into the shared extended address register
                {
                    usingAddressBitA24 = true;
                }
                else
                {
                    usingAddressBitA24 = false;
                }

                // If we haven't checked the status of the extended addressing register status, do it
                if (CheckedExtendedRegisterStatus == false)
                {
                    // Need to switch from one state to the other?
                    byte[] outBuffer = new byte[2];   // [0xFF, 0]
                    // The first received byte is clocked in while the command goes out, so the
                    // register value arrives in the second byte.
                    commandBuffer[0] = CMD_READ_EXTENDED_ADDRESS_REGISTER;
                    commandBuffer[1] = 0x00;
                    AtomicWriteThenReadSpiFifo(commandBuffer, 2, outBuffer, 0); // Don't bother reading the first byte

                    // On the first call the cached flag is set from what the chip reports, and a
                    // mismatch with the needed bank forces a register write below.
                    if (usingAddressBitA24)
                    {
                        if (outBuffer[1] != REG_EXTENDED_ADDRESS_A24)
                        {
                            forceStatusCheck = true;
                            UsingExtendedRegister = false;
                        }
                        else
                        {
                            UsingExtendedRegister = true;
                        }
                    }
                    else // Not using bit A24
                    {
                        if (outBuffer[1] != 0x00)
                        {
                            forceStatusCheck = true;
                            UsingExtendedRegister = true;
                        }
                        else
                        {
                            UsingExtendedRegister = false;
                        }
                    }

                    // After the first check the cached flag is trusted, so nothing else may change
                    // the register behind this class or the wrong 16 MB bank is addressed.
                    CheckedExtendedRegisterStatus = true;
                }
                // else don't bother checking again, it shouldn't be changed externally
                else if (usingAddressBitA24 == true && UsingExtendedRegister == false)
                {
                    forceStatusCheck = true;
                }
                else if (usingAddressBitA24 == false && UsingExtendedRegister == true)
                {
                    forceStatusCheck = true;
                }

                // Check to see if we need to forcibly set the extended address bits
                if (forceStatusCheck)
                {
                    byte[] outBuffer2 = new byte[2];   // [0xFF, 0]

                    // Writing the extended address register needs the write enable latch set
                    // first, like any other write command.
                    EnableMemoryWrite();
                    commandBuffer[0] = CMD_WRITE_EXTENDED_ADDRESS_REGISTER;
                    if (usingAddressBitA24)
                    {
                        commandBuffer[1] = REG_EXTENDED_ADDRESS_A24;
                    }
                    else
                    {
                        commandBuffer[1] = 0x00;
                    }

                    WriteSpiFifo(commandBuffer, 2);

                    commandBuffer[0] = CMD_READ_EXTENDED_ADDRESS_REGISTER;
                    commandBuffer[1] = 0x00;
                    // The register is read back after writing so a failed bank switch throws
                    // instead of sending the next command to the wrong half of the chip.
                    AtomicWriteThenReadSpiFifo(commandBuffer, 2, outBuffer2, 0); // Don't bother reading the first byte

                    if (usingAddressBitA24)
                    {
                        if (outBuffer2[1] != REG_EXTENDED_ADDRESS_A24)
                        {
                            throw new FlashException("SetExtendedAddressMode() failed to set extended address mode!");
                        }

                        UsingExtendedRegister = true;
                    }
                    else
                    {
                        if (outBuffer2[1] != 0x00)
                        {
                            throw new FlashException("SetExtendedAddressMode() failed to clear extended address mode!");
                        }

                        UsingExtendedRegister = false;
                    }
                }

                // MSB First
                addressBuffer[addressIndex] = (byte)((address & 0x00FF0000) >> 16);
                addressBuffer[addressIndex + 1] = (byte)((address & 0x0000FF00) >> 8);
                addressBuffer[addressIndex + 2] = (byte)((address & 0x000000FF) >> 0);

                // The return value is ignored by the erase, read and write helpers.
                return usingAddressBitA24; // Return that the A24 bit was used for this address
            }
        }
        
        /// <summary>
        /// Helper function to enable writes
        /// </summary>
        private void EnableMemoryWrite()
        {
            // Can we assume that if no error is thrown on receipt that the packet was recieved? Because this does not have any data body, the byte(s) should
            // be already synchronized after talking to the device.
            _enableDisableMemoryCmdBuffer[0] = CMD_WRITE_ENABLE;
            // The shared buffer is 256 bytes, but only its first byte is sent.
            WriteSpiFifo(_enableDisableMemoryCmdBuffer, 1);

            // When CheckWriteEnableStatus is set, a status read confirms the write enable latch
            // bit, which costs an extra SPI transaction per write or erase.
            if (CheckWriteEnableStatus)
            {
                byte readback = ReadStatusRegister();
                if ((REG_STATUS_WRITE_ENABLE_LATCH_BIT & readback) != REG_STATUS_WRITE_ENABLE_LATCH_BIT)
                {
                    throw new FlashException((String.Format("Unexpected status for register after requesting write access: 0x{0:X}", readback)));
                }
            }
        }

        /// <summary>
        /// Helper function to disable writes
        /// </summary>
        private void DisableMemoryWrite()
        {
            _enableDisableMemoryCmdBuffer[0] = CMD_WRITE_DISABLE;
            WriteSpiFifo(_enableDisableMemoryCmdBuffer, 1);

            if (CheckWriteEnableStatus)
            {
                byte readback = ReadStatusRegister();
                // After a write disable the latch bit must be clear; a set bit throws.
                if ((REG_STATUS_WRITE_ENABLE_LATCH_BIT & readback) == REG_STATUS_WRITE_ENABLE_LATCH_BIT)
                {
                    throw new FlashException((String.Format("Unexpected status for register after requesting write access: 0x{0:X}", readback)));
                }
            }
        }

        /// <summary>
        /// Whether or not to use the 4-byte address mode as the currently defined page size
        /// </summary>
        public bool Use4ByteAddressing { get; set; }

        /// <summary>
        /// Public-test access to enable the verification of write access being active
        /// </summary>
        public bool CheckWriteEnableStatus { get; set; }

        #endregion

        #region Keysight.Fusion.InstrumentServices.IDataFlash

        #region Interfaces

        /// <summary>
        /// Initialize the N25Q256A device, exit the 4-byte addressing, etc.
        /// </summary>
        public void Init()
        {
            // The SPI controller is reset before the flash itself, and the 5 ms sleep follows that
            // reset.
            m_spiDevice.SoftReset();

            // Apparently reset needs time
            System.Threading.Thread.Sleep(5);

            // We're going to use the promoted approach recommended by ST for the STM32 discovery boards
            SendByteCommand(CMD_RESET_ENABLE);
            // Reset memory follows reset enable immediately, as a pair of one-byte commands.
            SendByteCommand(CMD_RESET_MEMORY);

            // Read the following (why?):
            ReadNonVolatileConfigRegister();

            // Read the flag status register
            byte registerState = ReadFlagStatusRegister();

            // Bit 0 indicates if we're in three or four byte address mode
            if (Use4ByteAddressing)
            {
                // Entering 4-byte mode is gated by the write enable latch, so write enable is sent
                // first.
                EnableMemoryWrite();
                SendByteCommand(CMD_ENTER4BYTE_ADDRESSING);

                // Check the status of the flag register
                ReadNonVolatileConfigRegister();
                registerState = ReadFlagStatusRegister();
                // Bit 0 of the flag status register reports the address width; 1 means 4-byte
                // addressing.
                if ((registerState & 0x1) != 0x1)
                {
                    throw new FlashException((String.Format("Expected 4-byte addressing to be enabled!: 0x{0:X}", registerState)));
                }
            }
            else // 3-byte addressing
            {
                registerState = ReadFlagStatusRegister();
                // The chip may still be in 4-byte mode from earlier use, so it is switched back
                // only when bit 0 is set.
                if ((registerState & 0x1) == 0x1)
                {
                    EnableMemoryWrite();
                    SendByteCommand(CMD_EXIT4BYTE_ADDRESSING);

                    // Check the status of the flag register
                    registerState = ReadFlagStatusRegister();
                    if ((registerState & 0x1) == 0x1)
                    {
                        throw new FlashException((String.Format("Expected 3-byte addressing to be enabled!: 0x{0:X}", registerState)));
                    }
                }
            }

            // Why?
            registerState = ReadStatusRegister();

            // Test "all is well" with a read of the ID (hope the firmware is clean enough to allow this)
            byte manfID;
            byte devID;
            // The ID read runs last so a wrong or missing chip fails Init after the mode setup.
            ReadID(out manfID, out devID);

            // Sanity check the DeviceID returned
            const byte expectedManfID = 0x20;
            // The device ID is compared with 0xBA, and any other ID throws.
            const byte expectedDeviceID = 0xBA; // 256, 302 is 0xBB, 128Mb device
            if (manfID != expectedManfID)
            {
                throw new FlashException((String.Format("Unexpected Manf ID for flash: 0x{0:X}", manfID)));
            }

            if (devID != expectedDeviceID)
            {
                throw new FlashException((String.Format("Unexpected Device ID for flash: 0x{0:X}", devID)));
            }
        }

        #endregion

        #region Interface IDataFlash

        /// <summary>
        /// The granularity of the erase blocks the device uses
        /// </summary>
        public uint EraseBlockSize
        {
            // Erases are aligned to 4 KB subsectors even though whole 64 KB sectors are used where
            // possible.
            get { return SUBSECTOR_SIZE; }
        }

        /// <summary>
        /// The required write alignment
        /// </summary>
        public uint WriteByteAlignment
        {
            get { return PAGE_SIZE; }
        }

        /// <summary>
        /// The maximum chunk size the device can write without erasing
        /// </summary>
        public uint WriteChunkSize
        {
            get { return PAGE_SIZE; }
        }

        /// <summary>
        /// The bit alignment for reading words
        /// </summary>
        public uint WordAlignment
        {
            get { return 1; }
        }

        /// <summary>
        /// Perform an erase starting at an address in the device, all of the block size selected must be blank,
        /// it is up to the caller to determine the granularity of the size of the block erase
        /// </summary>
        /// <param name="address"></param>
        /// <param name="size"></param>
        public void BlockErase(UInt32 address, UInt32 size)
        {
            // Only alignment to 4 KB is checked. From a 64 KB aligned address the size is split
            // into whole 64 KB sectors first and then 4 KB subsectors; from any other address into
            // subsectors only, since a sector erase clears the whole sector that holds its address.
            if (address % EraseBlockSize != 0)
            {
                throw new ArgumentException("Block Erase address not aligned");
            }

            // Determine the number of complete 64K sectors in the requested erase
            UInt32 nSectors = (address % SECTOR_SIZE == 0) ? size / SECTOR_SIZE : 0;

            // Remaining size not a complete 64K sector
            UInt32 sizeRemaining = size - (nSectors * SECTOR_SIZE);

            // The remaining size can be erased by the number of subsectors
            UInt32 nSubsectors = sizeRemaining / EraseBlockSize;

            // add a partial subsector if needed
            if ((sizeRemaining % EraseBlockSize) != 0)
            {
                // The size is rounded up to a whole subsector. Example: size 0x11800 gives 1
                // sector plus 0x1800 remaining, which is 2 subsectors, so 0x12000 bytes are
                // erased.
                nSubsectors = nSubsectors + 1;
            }

            // Erase the 64K sectors using the Sector Erase command
            UInt32 eraseAddress = address;

            // With size 0 both loops are skipped and nothing is erased.
            for (int sectorCount = 0; sectorCount < nSectors; sectorCount++)
            {
                // Clear the status flag
                SendByteCommand(CMD_CLEAR_STATUS_FLAG_BYTE);

                // Erase the Sector
                EraseFlashSector(eraseAddress);

                // Wait for the program to finish
                byte status = WaitForEraseDone();
                // A non-zero status is the raw flag register with an error or suspend bit set.
                if (0 != status)
                {
                    throw new FlashException((String.Format("Flash Erase Sector failed at: 0x{0:X} status: 0x{1:X}", eraseAddress, status)));
                }

                // Adjust erase address for next iteration
                eraseAddress = eraseAddress + SECTOR_SIZE;
            }

            // Erase the remaining subsectors using the Subsector Cmd

            for (int subsectorCount = 0; subsectorCount < nSubsectors; subsectorCount++)
            {
                // Clear the status flag
                SendByteCommand(CMD_CLEAR_STATUS_FLAG_BYTE);

                // Erase the Subsector
                EraseFlashSubSector(eraseAddress);

                // Wait for the program to finish
                byte status = WaitForEraseDone();
                if (0 != status)
                {
                    throw new FlashException((String.Format("Flash Erase SubSector failed at: 0x{0:X} status: 0x{1:X}", eraseAddress, status)));
                }

                // Adjust erase address for next iteration
                eraseAddress = eraseAddress + EraseBlockSize;
            }

            // Routine complete
        }

        /// <summary>
        /// Perform a clean flash write, erase must be performed before write will execute correctly
        /// </summary>
        /// <param name="address"></param>
        /// <param name="data"></param>
        /// <param name="startIndex"></param>
        /// <param name="numberOfBytesToWrite"></param>
        public void BlockWrite(UInt32 address, byte[] data, UInt32 startIndex, UInt32 numberOfBytesToWrite)
        {
            // The start must be 256-byte page aligned, and chunks of 128 bytes from there never
            // cross a page boundary, so page program does not wrap within a page.
            if (address % WriteByteAlignment != 0)
            {
                throw new ArgumentException("Block write not aligned");
            }

            // Break large writes (larger than 128 bytes / chunkSizeThreshold total) into 128-byte writes
            // Why do 128-byte writes work well while 256-byte writes (as in the N25Q256A) do not...?
            UInt32 numberOfFullWrites = numberOfBytesToWrite / RW_CHUNK_SIZE;
            // Example: 300 bytes give two 128-byte chunks and a final 44-byte chunk.
            UInt32 lastWriteSize = numberOfBytesToWrite % RW_CHUNK_SIZE;

            UInt32 writeAddress = address;
            UInt32 writeIndex   = startIndex;

            // Write full size chunks
            for (int writeCount = 0; writeCount < numberOfFullWrites; writeCount++)
            {
                // Clear the status flag
                SendByteCommand(CMD_CLEAR_STATUS_FLAG_BYTE);
                
                // Write the flash
                WriteFlashChunk(writeAddress, data, writeIndex, RW_CHUNK_SIZE);
                
                // Wait for the write to complete
                byte status = WaitForWriteDone();
                // The flag register is cleared before each chunk, so an error bit seen here
                // belongs to this chunk.
                if (0 != status)
                {
                    throw new FlashException((String.Format("Write failed at: 0x{0:X} status: 0x{1:X}", writeAddress, status)));
                }
                
                // Adjust write address/index location for next iteration
                writeAddress += RW_CHUNK_SIZE;
                writeIndex += RW_CHUNK_SIZE;
            }

            // In the event the data was not divisible by RW_CHUNK_SIZE bytes, write the remaining data
            if (lastWriteSize != 0)
            {
                // Clear the status flag, 
                SendByteCommand(CMD_CLEAR_STATUS_FLAG_BYTE);
                
                // Write the flash
                WriteFlashChunk(writeAddress, data, writeIndex, lastWriteSize);
                
                // Wait for the write to complete
                byte status = WaitForWriteDone();
                if (0 != status)
                {
                    throw new FlashException((String.Format("Write failed at: 0x{0:X} status: 0x{1:X}", writeAddress, status)));
                }
            }
        }

        /// <summary>
        /// Read data from the flash
        /// It is up to the caller to determine the structure within the data array
        /// </summary>
        /// <param name="address"></param>
        /// <param name="data"></param>
        /// <param name="startIndex"></param>
        /// <param name="numberOfBytesToRead"></param>
        public void BlockRead(UInt32 address, byte[] data, UInt32 startIndex, UInt32 numberOfBytesToRead)
        {
            // N25Q256 read is limited to 5 bytes out with the full numberOfBytesToRead coming back in (I32, DDC has fixed buffer sizes of 256 bytes)
            // Break the read into 128-byte chunks...
            UInt32 numberOfFullReads = numberOfBytesToRead / RW_CHUNK_SIZE;
            // Example: 200 bytes give one 128-byte read and one 72-byte read; a count of 0 reads
            // nothing.
            UInt32 lastRead = numberOfBytesToRead % RW_CHUNK_SIZE;

            UInt32 readAddress = address;
            UInt32 readIndex = startIndex;

            // Read full 128-byte chunks
            for (int readCount = 0; readCount < numberOfFullReads; readCount++)
            {
                // Each chunk plus its command and address bytes must fit the 256-byte send buffer.
                ReadFlashChunk(readAddress, data, readIndex, RW_CHUNK_SIZE);

                readAddress += RW_CHUNK_SIZE;
                readIndex   += RW_CHUNK_SIZE;
            }

            // Read final pieces
            if (lastRead != 0) // In the event we did a chunk read and there was still more data to get, get it
            {
                ReadFlashChunk(readAddress, data, readIndex, lastRead);
            }
        }

        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Read the status register, this register
        /// contains flags for the WIP (busy) bit and the Write Protect bit set status
        /// </summary>
        /// <returns></returns>
        private byte ReadStatusRegister()
        {
            byte[] inBuffer = new byte[2]; // [0- Don't care..., result byte]
            // Its own buffer, since EnableMemoryWrite calls this between the address and the
            // command being sent from m_SendBuffer.
            byte[] outBuffer = { CMD_READ_STATUS_BYTE, 0 };

            // The command byte and one dummy byte are sent; the status value comes back in the
            // second received byte.
            AtomicWriteThenReadSpiFifo(outBuffer, 2, inBuffer, 0);

            return inBuffer[1];
        }

        /// <summary>
        /// Read the status register, this register
        /// contains flags indicating if the flash is busy programming
        /// </summary>
        /// <returns></returns>
        private byte ReadFlagStatusRegister()
        {
            byte[] inBuffer = new byte[2]; // [0- Don't care..., result byte]
            m_SendBuffer[0] = CMD_READ_STATUS_FLAG_BYTE;
            m_SendBuffer[1] = 0;

            AtomicWriteThenReadSpiFifo(m_SendBuffer, 2, inBuffer, 0);

            return inBuffer[1];
        }

        /// <summary>
        /// Read the non-volatile configuration register, used to control
        /// address select width (3 byte or 4 byte), and wrap beavior mode
        /// </summary>
        private UInt16 ReadNonVolatileConfigRegister()
        {
            byte[] inBuffer = new byte[2]; // [0- Don't care..., result byte]
            m_SendBuffer[0] = CMD_READ_NON_VOL_CONFIG;
            m_SendBuffer[1] = 0;

            AtomicWriteThenReadSpiFifo(m_SendBuffer, 2, inBuffer, 0);

            // The first received byte is the one clocked in during the command and is placed in
            // the low half of the result.
            return (UInt16)((inBuffer[1] << 8) | inBuffer[0]);
        }

        /// <summary>
        /// Wait for the WIP bit to clear signifying the write is complete
        /// Upon return, the value in the status register is returned,
        /// a non-zero result indicates the completion of the write,
        /// but also indicates a programming error occured
        /// </summary>
        private byte WaitForWriteDone(int maxRetry = 10000)
        {
            int waitRetries = 0;
            byte bStatus;
            do
            {
                bStatus = ReadFlagStatusRegister();

                // Check if any of the suspend, fail or protection error bits have been set
                if ((bStatus & ((1 << 1) | (1 << 3) | (1 << 4) | (1 << 5))) != 0)
                {
                    return bStatus;
                }

                // Check if the PROGRAM_OR_ERASE_FLAG bit has been set
                if ((bStatus & (1 << 7)) == (1 << 7))
                {
                    // Success
                    return 0;
                }
            } while (waitRetries++ <= maxRetry);

            throw new FlashException("FlashN25Q256A.WaitForWriteDone Aborted. status: 0x" + bStatus.ToString("X"));
        }

        /// <summary>
        /// Wait for the Erase bit to clear signifying the erase is complete
        /// Upon return, the value in the status register is returned,
        /// a non-zero result indicates the completion of the erase,
        /// but also indicates a erase error occured
        /// </summary>
        private byte WaitForEraseDone(int maxRetry = 10000)
        {
            int waitRetries = 0;
            byte bStatus;
            while (true)
            {

                bStatus = ReadFlagStatusRegister();

                // Check if any of the suspend, fail or protection error bits have been set
                if ((bStatus & ((1 << 1) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 6))) != 0)
                {
                    return bStatus;
                }

                // Check if the PROGRAM_OR_ERASE_FLAG bit has been set
                if ((bStatus & (1 << 7)) == (1 << 7))
                {
                    // Success
                    return 0;
                }

                // With a 1 ms sleep per poll and the default of 10000 retries, an erase may wait
                // roughly ten seconds before throwing.
                if (waitRetries++ > maxRetry)
                    throw new FlashException("FlashN25Q256A.WaitForEraseDone Aborted. status: 0x" + bStatus.ToString("X"));

                System.Threading.Thread.Sleep(1);
            }

        }

        /// <summary>
        /// Read the current flash device identification information
        /// </summary>
        /// <param name="manfID"></param>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private void ReadID(out byte manfID, out byte deviceID)
        {
            byte[] inBuffer = new byte[3]; // [0- Don't care..., result byte]

            m_SendBuffer[0] = 0x9f;
            m_SendBuffer[1] = 0;
            m_SendBuffer[2] = 0;

            // The command 0x9F is followed by two dummy bytes, and the manufacturer and device IDs
            // arrive in bytes 1 and 2.
            AtomicWriteThenReadSpiFifo(m_SendBuffer, 3, inBuffer, 0);

            manfID = inBuffer[1];
            deviceID = inBuffer[2];
        }

        /// <summary>
        /// Erase a subsector in the flash
        /// </summary>
        /// <param name="address"></param>
        private void EraseFlashSubSector(UInt32 address)
        {
            if (Use4ByteAddressing)
            {
                EnableMemoryWrite();

                m_SendBuffer[0] = CMD_ERASE_SUBSECTOR; // Write subsector command
                m_SendBuffer[1] = (byte)((address & 0xFF000000) >> 24);
                m_SendBuffer[2] = (byte)((address & 0x00FF0000) >> 16);
                m_SendBuffer[3] = (byte)((address & 0x0000FF00) >> 8);
                m_SendBuffer[4] = (byte)((address & 0x000000FF) >> 0);

                WriteSpiFifo(m_SendBuffer, 5);
            }
            else
            {
                // The bank register is set before write enable, because writing that register
                // consumes the write enable latch.
                SetExtendedAddressMode(address, ref m_SendBuffer, 1); // Address begins at index 1
                EnableMemoryWrite();

                m_SendBuffer[0] = CMD_ERASE_SUBSECTOR; // Write subsector command

                WriteSpiFifo(m_SendBuffer, 4);
            }
        }

        /// <summary>
        /// Erase a sector in the flash
        /// </summary>
        /// <param name="address"></param>
        private void EraseFlashSector(UInt32 address)
        {
            if (Use4ByteAddressing)
            {
                EnableMemoryWrite();
                
                m_SendBuffer[0] = CMD_ERASE_SECTOR; // Write sector command
                m_SendBuffer[1] = (byte)((address & 0xFF000000) >> 24);
                m_SendBuffer[2] = (byte)((address & 0x00FF0000) >> 16);
                m_SendBuffer[3] = (byte)((address & 0x0000FF00) >> 8);
                m_SendBuffer[4] = (byte)((address & 0x000000FF) >> 0);

                WriteSpiFifo(m_SendBuffer, 5);
            }
            else
            {
                SetExtendedAddressMode(address, ref m_SendBuffer, 1); // Address begins at index 1
                EnableMemoryWrite();

                m_SendBuffer[0] = CMD_ERASE_SECTOR; // Write sector command

                WriteSpiFifo(m_SendBuffer, 4);
            }
        }

        /// <summary>
        /// Perform a data read of a flash chunk
        /// </summary>
        private void ReadFlashChunk(UInt32 address, byte[] data, UInt32 startIndex, UInt32 numberOfBytesToRead)
        {
            if (Use4ByteAddressing)
            {
                m_SendBuffer[0] = CMD_READ_FLASH; // Read flash
                m_SendBuffer[1] = (byte)((address & 0xFF000000) >> 24);
                m_SendBuffer[2] = (byte)((address & 0x00FF0000) >> 16);
                m_SendBuffer[3] = (byte)((address & 0x0000FF00) >> 8);
                m_SendBuffer[4] = (byte)((address & 0x000000FF) >> 0);

                // The first five received bytes overlap the command and address and are discarded,
                // so data lands at startIndex.
                AtomicWriteThenReadSpiFifo(m_SendBuffer, 5 + numberOfBytesToRead, data, startIndex, 5);
            }
            else
            {
                SetExtendedAddressMode(address, ref m_SendBuffer, 1); // Address begins at index 1

                m_SendBuffer[0] = CMD_READ_FLASH; // Read flash

                // In 3-byte mode four leading received bytes are discarded instead of five.
                AtomicWriteThenReadSpiFifo(m_SendBuffer, 4 + numberOfBytesToRead, data, startIndex, 4);
            }
        }

        /// <summary>
        /// Perform a data write of a flash chunk
        /// </summary>
        private void WriteFlashChunk(UInt32 address, byte[] data, UInt32 startIndex, UInt32 numberOfBytesToWrite)
        {
            if (Use4ByteAddressing)
            {
                EnableMemoryWrite();

                m_SendBuffer[0] = CMD_4BYTE_PAGE_PROGRAM; // Write flash
                m_SendBuffer[1] = (byte)((address & 0xFF000000) >> 24);
                m_SendBuffer[2] = (byte)((address & 0x00FF0000) >> 16);
                m_SendBuffer[3] = (byte)((address & 0x0000FF00) >> 8);
                m_SendBuffer[4] = (byte)((address & 0x000000FF) >> 0);

                // Command and address take 5 bytes, so numberOfBytesToWrite must not exceed 251 or
                // the shared 256-byte buffer overflows.
                WriteSpiFifo(m_SendBuffer, 5, data, startIndex, numberOfBytesToWrite);
            }
            else
            {
                SetExtendedAddressMode(address, ref m_SendBuffer, 1); // Address begins at index 1
                EnableMemoryWrite();

                m_SendBuffer[0] = CMD_PAGE_PROGRAM; // Write flash

                WriteSpiFifo(m_SendBuffer, 4, data, startIndex, numberOfBytesToWrite);
            }
        }

        #endregion

        #region Unaligned Access Methods

        public void UnalignedDataWrite(UInt32 address, UInt16 data)
        {
            byte[] buf = new byte[2];      // Write 16 bits
            // BitConverter uses the host byte order, so the low byte goes first on little-endian
            // machines.
            Array.Copy(BitConverter.GetBytes(data), buf, buf.Length);

            // A page program wraps inside its 256-byte page, so a byte past the page end goes in a
            // second program. Each program is waited for and checked as in BlockWrite.
            for (uint written = 0, count; written < buf.Length; written += count)
            {
                count = Math.Min((uint)buf.Length - written, PAGE_SIZE - (address + written) % PAGE_SIZE);
                SendByteCommand(CMD_CLEAR_STATUS_FLAG_BYTE);
                WriteFlashChunk(address + written, buf, written, count);
                byte status = WaitForWriteDone();
                if (0 != status)
                {
                    throw new FlashException((String.Format("Write failed at: 0x{0:X} status: 0x{1:X}", address + written, status)));
                }
            }
        }

        public UInt16 DataRead(UInt32 address)
        {
            // Read 16 bits
            byte[] buf = new byte[2];
            ReadFlashChunk(address, buf, 0, (uint)buf.Length);

            // The two bytes are decoded in host byte order, matching UnalignedDataWrite.
            return BitConverter.ToUInt16(buf, 0);
        }
        #endregion
    }
}
