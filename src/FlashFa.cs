/*
 * Drives a flash device through a carrier BRAM mailbox. Parameters go into words at the BRAM
 * offset: the flash address at +0, the payload location or sector count at +4, and the page count
 * at +8. Data sits in the payload area 0x2000 bytes further on. A command byte is posted to the
 * mailbox, and WaitForDone polls the last command status until it reports 2 for success. Reads and
 * writes are split into chunks of whole pages, up to 3072 bytes each, and moved through the
 * payload by ReadFlashChunk or WriteFlashChunk. BlockErase, BlockRead, BlockReadWithVerify and
 * BlockWrite hold the session's ExternalSessionLock for the whole transfer, while derived classes
 * choose the command bytes, PageSize, erase size and byte swapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace Keysight.UXM.Platform.CIU
{
    internal class FlashFa : IBlockFlash
    {
        #region Constructors
        /// <summary>
        /// The three bytes are posted to the mailbox for sector erase, page write and page read.
        /// PageSize and m_EraseSize stay zero until a derived constructor sets them, and the block
        /// operations divide by both, so they must be set before any transfer.
        /// </summary>
        public FlashFa(CIUDDSLoSource device, int bramOffset, byte eraseCmd, byte writeCmd, byte readCmd)
        {
            m_Session = device;
            m_BRAMOffset = bramOffset;
            CMD_ERASE_SECTOR = eraseCmd;
            CMD_WRITE_PAGE = writeCmd;
            CMD_READ_PAGE = readCmd;        
        }
        #endregion

        #region Protected Properties
        protected CIUDDSLoSource Session
        {
            get
            {
                return m_Session;
            }
        }
        
        protected int BRAMOffset
        {
            get
            {
                return m_BRAMOffset;
            }
        }
        #endregion

        #region Private Properties
        private int m_BRAMOffset;
        private CIUDDSLoSource m_Session;
        /// <summary>
        /// When true, ReadFlashChunk and WriteFlashChunk each reverse every 4-byte group, so a
        /// write and a later read of the same range stay symmetric.
        /// </summary>
        public Boolean swapBytes;
        private const TraceEventType TRACE_IO_LEVEL = TraceEventType.Information;
        #endregion

        #region Public Functions
         /// <summary>
        /// Initialze the flash object.  Off by default in case of bad flash
        /// </summary>
        public virtual void Init()
        {
        }
        #endregion

        #region IBlockFlash
        public delegate void FlashProgressDelegate(object sender, double percentage, string info);
        /// <summary>
        /// Raised through Progress with a percentage from 0 to 100 and a block message while
        /// BlockRead, BlockReadWithVerify and BlockWrite run.
        /// </summary>
        public event FlashProgressDelegate FlashProgress;

        public delegate void FlashTraceDelegate(TraceEventType status, string info);
        /// <summary>
        /// Raised through Trace; FlashFa reports verify mismatches on it, and LoXFlashPrimary
        /// reports detected geometry and header contents.
        /// </summary>
        public event FlashTraceDelegate FlashTrace;

        public uint PageSize
        {
            get
            {
                return m_pageSize;
            }
            // Setting the page size also recomputes the chunk size as the most whole pages that
            // fit in 3072 bytes. For example, 512 gives 6 pages = 3072, 256 gives 12 pages = 3072,
            // and 1000 gives 3 pages = 3000.
            protected set
            {
                m_pageSize = value;
                // updated based on current page size
                uint pages_per_chunk = 3072u / m_pageSize;
                m_RwChunkSize = pages_per_chunk * m_pageSize;
            }
        }
        /// <summary>
        /// Bytes cleared by one sector erase; BlockErase addresses must be multiples of it, and
        /// FlashLib rounds writes out to it.
        /// </summary>
        public uint EraseBlockSize
        {
            get
            {
                return m_EraseSize;
            }
        }

        /// <summary>
        /// Writes must start on a page boundary, so the page size also serves as the write
        /// alignment.
        /// </summary>
        public uint WriteByteAlignment
        {
            get
            {
                return m_pageSize;
            }
        }
        /// <summary>
        /// Most bytes moved through the payload area by one mailbox command.
        /// </summary>
        public uint WriteChunkSize
        {
            get
            {
                return m_RwChunkSize;
            }
        }
        /// <summary>
        /// Read addresses and lengths must be multiples of 4 because the payload is moved as 32-bit
        /// BRAM words.
        /// </summary>
        public uint WordAlignment
        {
            get
            {
                return 4;
            }
        }

        protected void Trace(TraceEventType status, string info)
        {
            if (FlashTrace != null)
                FlashTrace(status, info);
        }

        protected void Progress(double percentage, string info)
        {
            if (FlashProgress != null)
                FlashProgress(this, percentage, info);
        }

        /// <summary>
        /// Erases every sector the range touches, rounding the count up: with 0x40000-byte sectors,
        /// 0x41000 bytes from address 0 erase 2 sectors. The sector count goes into the +4 word,
        /// which reads and writes use for the payload location, so they rewrite that word
        /// themselves.
        /// </summary>
        public void BlockErase(uint byteAddress, uint size)
        {
            if (byteAddress % EraseBlockSize != 0)
                throw new ArgumentException("Block Erase address not aligned");

            uint numSectors = size / EraseBlockSize;
            if (size % EraseBlockSize != 0) numSectors++;

            // need to prevent other sessions from switching out bitfile while we are
            // flashing.
            lock (m_Session.ExternalSessionLock)
            {
                m_Session.WriteCarrierBRAM((uint)m_BRAMOffset, byteAddress);
                m_Session.WriteCarrierBRAM((uint)(m_BRAMOffset + 4), numSectors);

                m_Session.UpdateCarrierMailbox(CMD_ERASE_SECTOR);
                // Allows up to 30000 poll passes with a 1 ms pause each; any final status other
                // than 2, including the 1 returned when polling runs out, fails the erase.
                int waitStatus = WaitForDone(30000, .001);
                if (waitStatus != 2)
                    throw new FlashException("Flash Erase Sector failed: " + waitStatus.ToString());
            }
        }

        /// <summary>
        /// Fills data from startIndex in full chunks, then one remainder chunk. For example, with
        /// 3072-byte chunks, 7000 bytes give 2 full chunks and an 856-byte remainder, 3 blocks in
        /// all.
        /// </summary>
        public void BlockRead(uint byteAddress, byte[] data, uint startIndex, uint numberOfBytesToRead)
        {
            if (byteAddress % WordAlignment != 0)
                throw new ArgumentException("Read address not word aligned");
            if (numberOfBytesToRead % WordAlignment != 0)
                throw new ArgumentException("Read not word sized");

            uint numChunkRead = numberOfBytesToRead / m_RwChunkSize;
            uint remChunk = numberOfBytesToRead % m_RwChunkSize;
            uint numBlocks = numChunkRead + (remChunk != 0 ? 1u : 0u);
        
            // need to prevent other sessions from switching out bitfile while we are
            // flashing.
            lock (m_Session.ExternalSessionLock)
            {
                // Set once before the loop, since every chunk uses the same payload location and
                // BlockErase may have left a sector count in that word.
                SetBramPayloadLocation();
                uint startAddress = byteAddress;
                uint startData = startIndex;

                for (int i = 0; i < numChunkRead; i++)
                {
                    ReadFlashChunk(startAddress, data, startData, m_RwChunkSize);
                    startAddress += m_RwChunkSize;
                    startData += m_RwChunkSize;
                    // The percentage is computed from the index before it advances, so the first
                    // chunk reports 0.
                    Progress((double)i / numBlocks * 100, string.Format("Read block {0} of {1}", i + 1, numBlocks));
                }
                if (remChunk != 0)
                {
                    ReadFlashChunk(startAddress, data, startData, remChunk);
                    // The remainder chunk always reports 100 as its progress.
                    Progress(100, string.Format("Read block {0} of {1}", numBlocks, numBlocks));
                }
            }
        }

        private int VerifyRetries
        {
            get
            {
                return 5;
            }
        }

        /// <summary>
        /// Reads like BlockRead, but rereads each chunk up to VerifyRetries times until it matches
        /// verifyData, and throws FlashException if a chunk still differs. verifyData is indexed
        /// with the same absolute indices as data, and only indices below verificationLength are
        /// compared, so bytes at or past that limit always pass.
        /// </summary>
        public void BlockReadWithVerify(uint byteAddress, byte[] data, uint startIndex, uint numberOfBytesToRead, byte[] verifyData, uint verificationLength)
        {
            if (byteAddress % WordAlignment != 0)
                throw new ArgumentException("Read address not word aligned");
            if (numberOfBytesToRead % WordAlignment != 0)
                throw new ArgumentException("Read not word sized");

            uint numChunkRead = numberOfBytesToRead / m_RwChunkSize;
            uint remChunk = numberOfBytesToRead % m_RwChunkSize;
            uint numBlocks = numChunkRead + (remChunk != 0 ? 1u : 0u);
        
            // need to prevent other sessions from switching out bitfile while we are
            // flashing.
            lock (m_Session.ExternalSessionLock)
            {
                SetBramPayloadLocation();
                uint startAddress = byteAddress;
                uint startData = startIndex;

                for (int i = 0; i < numChunkRead; i++)
                {
                    bool isVerified = false;
                    for (uint j = 0; j < VerifyRetries && !isVerified; j++)
                    {
                        ReadFlashChunk(startAddress, data, startData, m_RwChunkSize);

                        // verify the returned data to make sure it matches the expected results
                        // we can only verify to the specified verification length (that is, if we
                        // read too much to fit the input structure, there is no need to verify the 
                        // extra data)
                        isVerified = true;
                        // The scan stops at the first mismatch, so each failed attempt logs one
                        // warning naming that byte.
                        for (uint verifyIndex = startData; verifyIndex < (startData + m_RwChunkSize) && isVerified; verifyIndex++)
                        {
                            if (verifyIndex < verificationLength)
                            {
                                if (data[verifyIndex] != verifyData[verifyIndex])
                                {
                                    isVerified = false;
                                    Trace(TraceEventType.Warning, string.Format("BlockReadWithVerify() - byte {0} mismatch: {1:X2} vs {2:X2} expected (attempt {3})",
                                                                                verifyIndex, data[verifyIndex], verifyData[verifyIndex], (j + 1)));
                                }
                            }
                        }

                        // Progress is reported once per attempt, so a retried chunk reports the
                        // same percentage again.
                        Progress((double)i / numBlocks * 100, string.Format("Read and verified block {0} of {1}", i + 1, numBlocks));
                    }

                    // Addresses advance only after the retry loop, so every attempt rereads the
                    // same chunk.
                    startAddress += m_RwChunkSize;
                    startData += m_RwChunkSize;

                    if (!isVerified)
                    {
                        Trace(TraceEventType.Error, string.Format("BlockReadWithVerify() - verification of data failed after {0} retries", VerifyRetries));
                        throw new FlashException("Flash read with verify failed after one or more retries!");
                    }
                }
                // The remainder chunk gets the same retry and verify handling over its shorter
                // length.
                if (remChunk != 0)
                {
                    bool isVerified = false;
                    for (uint i = 0; i < VerifyRetries && !isVerified; i++)
                    {
                        ReadFlashChunk(startAddress, data, startData, remChunk);

                        // verify the returned data to make sure it matches the expected results
                        // we can only verify to the specified verification length (that is, if we
                        // read too much to fit the input structure, there is no need to verify the 
                        // extra data)
                        isVerified = true;
                        for (uint verifyIndex = startData; verifyIndex < (startData + remChunk) && isVerified; verifyIndex++)
                        {
                            if (verifyIndex < verificationLength)
                            {
                                if (data[verifyIndex] != verifyData[verifyIndex])
                                {
                                    isVerified = false;
                                    Trace(TraceEventType.Warning, string.Format("BlockReadWithVerify() - byte {0} mismatch: {1:X2} vs {2:X2} expected (attempt {3})",
                                                                                verifyIndex, data[verifyIndex], verifyData[verifyIndex], (i + 1)));
                                }
                            }
                        }

                        Progress(100, string.Format("Read and verified block {0} of {1}", numBlocks, numBlocks));
                    }

                    if (!isVerified)
                    {
                        Trace(TraceEventType.Error, string.Format("BlockReadWithVerify() - verification of data failed after {0} retries", VerifyRetries));
                        throw new FlashException("Flash read with verify failed after one or more retries!");
                    }
                }
            }
        }

        /// <summary>
        /// Writes full chunks, then a remainder, through WriteFlashChunk without erasing first;
        /// FlashLib pairs it with BlockErase for that. Only the start address is checked for page
        /// alignment.
        /// </summary>
        public void BlockWrite(uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite)
        {
            if (address % WriteByteAlignment != 0)
                throw new ArgumentException("Block write not aligned");

            uint numChunkWrite = numberOfBytesToWrite / m_RwChunkSize;
            uint remChunk = numberOfBytesToWrite % m_RwChunkSize;
            uint numBlocks = numChunkWrite + (remChunk != 0 ? 1u : 0u);

            // need to prevent other sessions from switching out bitfile while we are
            // flashing.
            lock (m_Session.ExternalSessionLock)
            {
                uint startAddress = address;
                uint startData = startIndex;
                SetBramPayloadLocation();
                for (int i = 0; i < numChunkWrite; i++)
                {
                    WriteFlashChunk(startAddress, data, startData, m_RwChunkSize);
                    startAddress += m_RwChunkSize;
                    startData += m_RwChunkSize;
                    Progress((double)i / numBlocks * 100, string.Format("Written block {0} of {1}", i + 1, numBlocks));
                }
                if (remChunk != 0)
                {
                    WriteFlashChunk(startAddress, data, startData, remChunk);
                    Progress(100, string.Format("Written block {0} of {1}", numBlocks, numBlocks));
                }
            }
        }

        /// <summary>
        /// Writes 16 bits at any address: the page that holds them is read, patched and written back.
        /// </summary>
        public void UnalignedDataWrite(uint address, ushort data)
        {
            // Example with 512-byte pages: address 0x3FF gives pageStart 0x200 and offset 511.
            // Since 511 + 2 exceeds 512, two pages are read and rewritten so both bytes fit.
            uint pageStart = address - address % PageSize;
            byte[] page = new byte[(address % PageSize + 2 > PageSize) ? 2 * PageSize : PageSize];
            BlockRead(pageStart, page, 0, (uint)page.Length);
            // BitConverter orders the bytes as the platform does; on a little-endian host the low
            // byte lands at address.
            Array.Copy(BitConverter.GetBytes(data), 0, page, address - pageStart, 2);
            // The patched pages go straight back through BlockWrite with no erase before them.
            BlockWrite(pageStart, page, 0, (uint)page.Length);
        }

        /// <summary>
        /// Reads 16 bits at any address through the word-aligned words that hold them.
        /// </summary>
        public ushort DataRead(uint address)
        {
            // Reading two words keeps a value that starts at a word's last byte in range: address
            // 0x107 gives wordStart 0x104 and offset 3, so bytes 3 and 4 of the eight read are
            // used.
            uint wordStart = address - address % WordAlignment;
            byte[] words = new byte[2 * WordAlignment];
            BlockRead(wordStart, words, 0, (uint)words.Length);
            return BitConverter.ToUInt16(words, (int)(address - wordStart));
        }

        /// <summary>
        /// Writes one chunk of the byte pattern 0, 1, ... 255, 0, ... into the payload area, four
        /// bytes per word with the low byte first. It then reads the chunk back and returns the
        /// number of differing bytes, so 0 means the BRAM round trip matched. It posts no flash
        /// command and does not take the session lock.
        /// </summary>
        public int BramReadWriteTest()
        {
            uint numDataBytes = m_RwChunkSize;
            byte[] dataToTest = new byte[numDataBytes];

            for (int i = 0; i < numDataBytes; i++)
                dataToTest[i] = (byte)(i & 0xff);

            // Write test data to BRAM
            uint itemsToTest = numDataBytes / 4;
            uint DataByteToTest = 0;
            int bramAddress = m_BRAMOffset + BRAM_PAYLOAD_OFFSET;
            for (int i = 0; i < itemsToTest; i++)
            {
                byte byteToSend1 = dataToTest[DataByteToTest++];
                byte byteToSend2 = dataToTest[DataByteToTest++];
                byte byteToSend3 = dataToTest[DataByteToTest++];
                byte byteToSend4 = dataToTest[DataByteToTest++];
                uint DataToSend = (uint)(byteToSend1 | (byteToSend2 << 8) | (byteToSend3 << 16) | (byteToSend4 << 24));

                m_Session.WriteCarrierBRAM((uint)bramAddress, DataToSend);
                bramAddress += 4;
            }

            itemsToTest = numDataBytes / 4;
            DataByteToTest = 0;
            bramAddress = m_BRAMOffset + BRAM_PAYLOAD_OFFSET;
            byte[] rcvBuffer = new byte[(int)numDataBytes];

            // Read test data back from BRAM
            for (int i = 0; i < itemsToTest; i++)
            {
                int DataRead = (int)m_Session.ReadCarrierBRAM((uint)bramAddress);

                rcvBuffer[DataByteToTest++] = (byte)((DataRead & 0x000000ff));
                rcvBuffer[DataByteToTest++] = (byte)((DataRead & 0x0000ff00) >> 8);
                rcvBuffer[DataByteToTest++] = (byte)((DataRead & 0x00ff0000) >> 16);
                rcvBuffer[DataByteToTest++] = (byte)((DataRead & 0xff000000) >> 24);
                bramAddress += 4;
            }

            int numMismatch = 0;
            for (int i = 0; i < numDataBytes; i++)
            {
                if (dataToTest[i] != rcvBuffer[i])
                    numMismatch += 1;
            }

            return numMismatch;
        }
        #endregion Public Functions

        #region Private Functions
        /// <summary>
        /// Each outer pass polls the status up to 10 times, 2 ms apart, until the value lies
        /// between 0 and 3. Statuses 0 and 1 count as not finished, so the pass sleeps retrySleep
        /// seconds and repeats. Any other value, including one still outside 0 to 3 after 10 polls,
        /// is returned after the status is cleared to 0; if the readback equals the old value,
        /// FlashException is thrown. Running out of passes returns 1, which callers treat as
        /// failure since they accept only 2.
        /// </summary>
        protected int WaitForDone(int retry, double retrySleep)
        {
            for (int i = 0; i < retry; i++)
            {
                int result = -1;
                int retryCount = 0;

                while ((result < 0 || result > 3) && retryCount++ < 10)
                {
                    System.Threading.Thread.Sleep(2);
                    result = (int)m_Session.QueryWyvernLastCommandStatus();
                }

                if (result != 0 && result != 1)
                {
                    // Check that the read back responese matches what we expect
                    m_Session.UpdateWyvernLastCommandStatus(0);
                    if ((int)m_Session.QueryWyvernLastCommandStatus() == result)
                        throw new FlashException("Status was cleared, yet read back without change");


                    return result;
                }
                else
                {
                    // Callers pass 0.001 seconds, which becomes a 1 ms sleep; a negative value
                    // skips the sleep.
                    if (retrySleep >= 0)
                        System.Threading.Thread.Sleep((int)(retrySleep * 1000));
                }
            }

            return 1;
        }

        /// <summary>
        /// Posts one read command for the pages that cover the chunk, then unpacks length / 4
        /// payload words, low byte first, into data from startIndex. The +4 payload location word
        /// must already be set, which BlockRead and BlockReadWithVerify do before their loops.
        /// </summary>
        private void ReadFlashChunk(uint byteAddress, byte[] data, uint startIndex, uint numberOfBytesToRead)
        {
            m_Session.WriteCarrierBRAM((uint)m_BRAMOffset, byteAddress);
            SetNumberPagesToProcess(numberOfBytesToRead);
            m_Session.UpdateCarrierMailbox(CMD_READ_PAGE);
            int waitStatus = WaitForDone(10000, .001);
            if (waitStatus != 2)
                throw new FlashException("Flash read page failed: " + waitStatus.ToString());

            uint iDataCount = numberOfBytesToRead / 4;
            uint iDataIndex = startIndex;
            int bramAddress = m_BRAMOffset + BRAM_PAYLOAD_OFFSET;
            for (int i = 0; i < iDataCount; i++)
            {
                int retVal = (int)m_Session.ReadCarrierBRAM((uint)bramAddress);

                data[iDataIndex++] = (byte)((retVal & 0x000000ff));
                data[iDataIndex++] = (byte)((retVal & 0x0000ff00) >> 8);
                data[iDataIndex++] = (byte)((retVal & 0x00ff0000) >> 16);
                data[iDataIndex++] = (byte)((retVal & 0xff000000) >> 24);
                // With swapBytes set, each group of four is reversed in place: word 0x11223344 is
                // first stored as 44 33 22 11 and ends as 11 22 33 44.
                if (swapBytes)
                {
                    // The index steps back to the group's last byte, swaps the outer pair and then
                    // the inner pair, and finally moves past the group again.
                    iDataIndex = iDataIndex - 1;
                    byte temp = data[iDataIndex - 3];
                    data[iDataIndex - 3] = data[iDataIndex];
                    data[iDataIndex] = temp;
                    temp = data[iDataIndex - 2];
                    data[iDataIndex - 2] = data[iDataIndex - 1];
                    data[iDataIndex - 1] = temp;
                    iDataIndex = iDataIndex + 1;
                }
                bramAddress += 4;
            }
        }

        /// <summary>
        /// Copies the payload area as it stands into a new buffer without posting any command. It
        /// uses the platform byte order with no swapBytes handling, and bytes past the last whole
        /// word stay zero.
        /// </summary>
        public byte[] ReadBuffer(uint numberOfBytesToRead)
        {
            // Create receive buffer
            byte[] rcvBuffer = new byte[(int)numberOfBytesToRead];
            uint numOfDataToReceive = numberOfBytesToRead >> 2;

            // Read BRAM data
            int BramAddress = m_BRAMOffset + BRAM_PAYLOAD_OFFSET;
            for (int i = 0; i < numOfDataToReceive; i++)
                (BitConverter.GetBytes((int)m_Session.ReadCarrierBRAM((uint)(BramAddress + (i * 4))))).CopyTo(rcvBuffer, (i * 4));

            return rcvBuffer;
        }

        /// <summary>
        /// Fills the payload area first, then sets the flash address and page count, and only then
        /// posts the write command. This way the command acts on data that is already in BRAM.
        /// </summary>
        private void WriteFlashChunk(uint byteAddress, byte[] data, uint startIndex, uint numberOfBytesToWrite)
        {
            // Write BRAM to send flash patch
            uint iDataCount = numberOfBytesToWrite >> 2;
            uint iDataIndex = startIndex;
            int BramAddress = m_BRAMOffset + BRAM_PAYLOAD_OFFSET;
            for (int i = 0; i < iDataCount; i++)
            {
                uint byteToSend1 = data[iDataIndex++];
                uint byteToSend2 = data[iDataIndex++];
                uint byteToSend3 = data[iDataIndex++];
                uint byteToSend4 = data[iDataIndex++];
                uint DataToSend;
                //Check if byte swapping is to be done on byte swapped IPs.
                if (!swapBytes)
                    DataToSend = byteToSend1 | (byteToSend2 << 8) | (byteToSend3 << 16) | (byteToSend4 << 24);
                else
                    DataToSend = (byteToSend1 << 24) | (byteToSend2 << 16) | (byteToSend3 << 8) | (byteToSend4);
                m_Session.WriteCarrierBRAM((uint)BramAddress, DataToSend);
                BramAddress += 4;
            }

            m_Session.WriteCarrierBRAM((uint)m_BRAMOffset, byteAddress);
            SetNumberPagesToProcess(numberOfBytesToWrite);

            m_Session.UpdateCarrierMailbox(CMD_WRITE_PAGE);
            int waitStatus = WaitForDone(10000, .001);
            if (waitStatus != 2)
                throw new FlashException("Flash write page failed: " + waitStatus.ToString());
        }


        /// <summary>
        /// Points the +4 parameter word at the payload area. It must be rewritten before reads and
        /// writes because BlockErase stores its sector count in the same word.
        /// </summary>
        private void SetBramPayloadLocation()
        {
            m_Session.WriteCarrierBRAM((uint)(m_BRAMOffset + 4), BRAM_PAYLOAD_OFFSET);
        }


        /// <summary>
        /// Rounds up to whole pages: 856 bytes with 512-byte pages gives 2, which is written to the
        /// +8 parameter word.
        /// </summary>
        private void SetNumberPagesToProcess(uint numberOfBytes)
        {
            uint numPagesToProcess = numberOfBytes / PageSize;
            if (numberOfBytes % PageSize != 0)
                numPagesToProcess += 1;
            m_Session.WriteCarrierBRAM((uint)(m_BRAMOffset + 8), numPagesToProcess);
        }

        /// <summary>
        /// Posts mailbox command 0x16 with no parameter words and requires status 2; unlike the
        /// block operations, it does not take the session lock.
        /// </summary>
        public void SetPowerOf2PageSize()
        {
            m_Session.UpdateCarrierMailbox(0x16);
            int waitStatus = WaitForDone(10000, .001);
            if (waitStatus != 2)
                throw new FlashException("Flash set power of 2 failed " + waitStatus.ToString());
        }

        #region Debug Functions
        /// <summary>
        /// Writes a fixed word into length / 4 payload words, then reads them back without
        /// comparing the results.
        /// </summary>
        private void BramSpeedTest(uint numberOfBytesToWrite)
        {
            uint iDataCount = numberOfBytesToWrite >> 2;
            int BramAddress = m_BRAMOffset + BRAM_PAYLOAD_OFFSET;
            for (int i = 0; i < iDataCount; i++)
            {
                m_Session.WriteCarrierBRAM((uint)BramAddress, 0x3eA55bef);
                BramAddress += 4;
            }
            //**Read Bram
            BramAddress = m_BRAMOffset + BRAM_PAYLOAD_OFFSET;
            for (int i = 0; i < iDataCount; i++)
            {
                m_Session.ReadCarrierBRAM((uint)BramAddress);
                BramAddress += 4;
            }
        }

        /// <summary>
        /// Writes zero into length / 4 payload words.
        /// </summary>
        private void ClearFlashXferBram(uint numberOfBytesToWrite)
        {
            uint iDataCount = numberOfBytesToWrite >> 2;
            int BramAddress = m_BRAMOffset + BRAM_PAYLOAD_OFFSET;
            for (int i = 0; i < iDataCount; i++)
            {
                uint byteToSend1 = 0;
                uint byteToSend2 = 0;
                uint byteToSend3 = 0;
                uint byteToSend4 = 0;

                uint DataToSend = byteToSend1 | (byteToSend2 << 8) | (byteToSend3 << 16) | (byteToSend4 << 24);

                m_Session.WriteCarrierBRAM((uint)BramAddress, DataToSend);

                BramAddress += 4;
            }
        }
        #endregion
        #endregion

        #region Private Properties
        /// <summary>
        /// Mailbox command bytes supplied by the derived constructor; CMD_READ_ID is posted by
        /// LoXFlashPrimary's geometry query.
        /// </summary>
        private readonly byte CMD_ERASE_SECTOR;
        private readonly byte CMD_WRITE_PAGE;
        private readonly byte CMD_READ_PAGE;
        protected readonly byte CMD_READ_ID = 0x17;

        /// <summary>
        /// Set only through PageSize so that the chunk size stays in step with the page size.
        /// </summary>
        UInt32 m_pageSize;
        UInt32 m_RwChunkSize;

        /// <summary>
        /// Assigned directly by derived constructors and by geometry detection.
        /// </summary>
        protected uint m_EraseSize;
        /// <summary>
        /// Byte offset of the data payload from the BRAM offset; the parameter words sit below it
        /// at +0, +4 and +8.
        /// </summary>
        protected const int BRAM_PAYLOAD_OFFSET = 0x2000;
        #endregion

    }
}
