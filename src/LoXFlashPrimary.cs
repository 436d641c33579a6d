/*
 * Sets up a primary flash with erase command 0x10, write 0x11 and read 0x12, defaulting to a 512
 * Mbit part with 512-byte pages and 262144-byte erase blocks. When
 * device.CheckEnhancedFlashReadSupported returns true, the constructor queries the flash ID and
 * replaces the size, page size and erase size with the reported values. Init then reads a 64-byte
 * header from the start of the last erase block and parses identity fields from it, unless every
 * header byte is 0xFF.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace Keysight.UXM.Platform.CIU
{
    internal class LoXFlashPrimary : FlashFa
    {
        private int m_FlashSizeMbit = 512;
        protected int FlashSizeMBit
        {
            get
            {
                return m_FlashSizeMbit;
            }
        }

        /// <summary>
        /// Whole megabytes, used to locate the last erase block: 512 Mbit gives 64.
        /// </summary>
        protected int FlashSizeMByte
        {
            get
            {
                return FlashSizeMBit / 8;
            }
        }

        /// <summary>
        /// Byte array read from flash containing part and serial information
        /// </summary>
        public byte[] HeaderData
        {
            get;
            private set;
        }
        public byte HardwareId
        {
            get;
            private set;
        }
        public byte BoardRevision
        {
            get;
            private set;
        }
        public string PartNumber
        {
            get;
            private set;
        }
        public string SerialNumber
        {
            get;
            private set;
        }
        public int MaterialRevision
        {
            get;
            private set;
        }
        public string Name
        {
            get;
            private set;
        }
        public byte OFRev
        {
            get;
            private set;
        }

        public LoXFlashPrimary(CIUDDSLoSource device, int bramOffset)
            : base(device, bramOffset, 0x10, 0x11, 0x12)
        {
            m_EraseSize = 262144;
            // Assigned through PageSize, so the chunk size becomes 6 pages of 512 = 3072 bytes.
            PageSize = 512;
            // Get the Flash part geometery updated if the Enhanced flash read is supported in bit file
            if (device.CheckEnhancedFlashReadSupported())
                GetAndSetFlashGeometry();
        }

        /// <summary>
        /// Posts the read-ID command and takes four payload words: byte 3 selects the size, bytes 8
        /// to 11 give the page size, and bytes 12 to 15 give the pages per erase block. An unknown
        /// size byte sets 128 Mbit and throws FlashException, which escapes the constructor.
        /// </summary>
        protected void GetAndSetFlashGeometry()
        {
            uint bramAddress = (uint)(BRAMOffset + BRAM_PAYLOAD_OFFSET);
            bool success = true;
            // For FPGARevision above 90, the +0 parameter word holds the payload offset; otherwise
            // it holds the payload's absolute BRAM address plus a fixed high value.
            if (Session.FPGARevision > 90)
                Session.WriteCarrierBRAM((uint)BRAMOffset, BRAM_PAYLOAD_OFFSET);
            else
                Session.WriteCarrierBRAM((uint)BRAMOffset, (uint)0x09000000 + (uint)(BRAMOffset + BRAM_PAYLOAD_OFFSET));

            Session.UpdateCarrierMailbox(CMD_READ_ID);
            int waitStatus = WaitForDone(10000, .001);
            if (waitStatus != 2)
                throw new FlashException("Flash read ID failed: " + waitStatus.ToString());
            uint iDataCount = 4;
            uint iDataIndex = 0;

            byte[] data = new byte[iDataCount * 4];
            // Read BRAM to get part size
            for (int i = 0; i < iDataCount; i++)
            {
                int retVal = (int)Session.ReadCarrierBRAM(bramAddress);

                data[iDataIndex++] = (byte)((retVal & 0x000000ff));
                data[iDataIndex++] = (byte)((retVal & 0x0000ff00) >> 8);
                data[iDataIndex++] = (byte)((retVal & 0x00ff0000) >> 16);
                data[iDataIndex++] = (byte)((retVal & 0xff000000) >> 24);
                bramAddress += 4;
            }

            switch (data[3])
            {
                case 0x18:
                    Trace(TraceEventType.Information, "Detected 128 Mbit flash");
                    m_FlashSizeMbit = 128;
                    break;
                case 0x19:
                    Trace(TraceEventType.Information, "Detected 256 Mbit flash");
                    m_FlashSizeMbit = 256;
                    break;
                case 0x20:
                    Trace(TraceEventType.Information, "Detected 512 Mbit flash");
                    m_FlashSizeMbit = 512;
                    break;
                default:
                    Trace(TraceEventType.Critical, "Could not detect flash size!");
                    success = false;
                    break;
            }

            if (success == true)
            {
                // PageSize is set first because the erase size is derived from it: 512-byte pages
                // and 512 pages per block give 262144 bytes.
                PageSize = BitConverter.ToUInt32(data, 8);
                m_EraseSize = BitConverter.ToUInt32(data, 12) * PageSize;
            }
            else
            {
                m_FlashSizeMbit = 128;
                throw new FlashException("Could not detect flash size.  Flash operations will not work for this module");
            }
        }

        public override void Init()
        {
            base.Init();
            Trace(TraceEventType.Information, string.Format("Detected {0} Mbit part, page size {1}, erase size {2}", m_FlashSizeMbit, PageSize, m_EraseSize));
            const uint sizeOfHeaderData = 64;

            // The header sits at the start of the last erase block: 64 MB with 0x40000-byte blocks
            // gives 0x4000000 - 0x40000 = 0x3FC0000.
            uint address = (uint)(FlashSizeMByte * 1024 * 1024) - m_EraseSize;
            HeaderData = new byte[sizeOfHeaderData];
            BlockRead(address, HeaderData, 0, sizeOfHeaderData);

            // default check is 64 Bytes of Header 0xff read back. Either Header not programmed
            // Or Flash erased.
            bool defaultHeader = true;
            // The loop stops at the first byte that is not 0xFF; an all-0xFF header leaves every
            // parsed property at its default.
            for (int byteIndex = 0; byteIndex < HeaderData.Length && defaultHeader; byteIndex++)
                if (HeaderData[byteIndex] != 0xff)
                    defaultHeader = false;

            if(defaultHeader)
            {
                Trace(TraceEventType.Information, "Flash header not programmed.");
                return;
            }

            HardwareId = HeaderData[0];
            BoardRevision = HeaderData[1];
            PartNumber = System.Text.Encoding.ASCII.GetString(HeaderData, 2, 12).TrimEnd('\0');
            SerialNumber = System.Text.Encoding.ASCII.GetString(HeaderData, 14, 12).TrimEnd('\0');
            // Bytes 26 to 29 must hold decimal digits once trailing NULs are trimmed, or int.Parse
            // throws; byte 30 is not read.
            MaterialRevision = int.Parse(System.Text.Encoding.ASCII.GetString(HeaderData, 26, 4).TrimEnd('\0'));
            OFRev = HeaderData[31];
            // Name takes bytes 32 to 56, so bytes 57 to 63 are read but not parsed.
            Name = System.Text.Encoding.ASCII.GetString(HeaderData, 32, 25).TrimEnd('\0');
            Trace(TraceEventType.Information, string.Format("Header data: {0}", Helpers.ByteArrayToHexString(HeaderData, 0, HeaderData.Length)));
            Trace(TraceEventType.Information, "Header info: Part " + PartNumber + ", Serial " + SerialNumber);
        }
    }
}
