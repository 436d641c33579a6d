using System;
using Keysight.HiSlip.Client;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Centralize sending SPI bytes to the FPGA, which will directly drive the flash device.
    /// Allows the Flash and the CPU code to both send data without clobbering responses
    /// </summary>
    internal class FlashSpiBase
    {

        protected XilinxFlashSPI m_spiDevice;
        /// <summary>
        /// The 256-byte send buffer is shared by all commands of this instance and its subclass, so
        /// command, address and payload together must never exceed 256 bytes.
        /// </summary>
        protected byte[] m_SendBuffer = new byte[256];

        public FlashSpiBase(XilinxFlashSPI device)
        {
            m_spiDevice = device;
        }

        protected void SendByteCommand(byte command)
        {
            m_SendBuffer[0] = command;
            WriteSpiFifo(m_SendBuffer, 1);
        }

        protected void WriteSpiFifo(byte[] dataToSend, uint numBytesToSend, byte[] userData = null, uint userDataStartIndex = 0, uint userDatabytesToWrite = 0)
        {
            uint totalBytes = numBytesToSend + userDatabytesToWrite;

            // When dataToSend is m_SendBuffer itself this copy keeps the same bytes, and the
            // payload is appended right after the header.
            Array.Copy(dataToSend, m_SendBuffer, numBytesToSend);
            if (userData != null && userDatabytesToWrite > 0)
            {
                Array.Copy(userData, userDataStartIndex, m_SendBuffer, numBytesToSend, userDatabytesToWrite);
            }

            m_spiDevice.SendData(ref m_SendBuffer, totalBytes);
        }

        /// <summary>
        /// Send data to the device and read back the response in a single transaction
        /// </summary>
        /// <param name="dataToSend"></param>
        /// <param name="numBytesToSendAndRead"></param>
        /// <param name="rxData"></param>
        /// <param name="rxStartIndex"></param>
        /// <param name="totalThrowaway"></param>
        protected void AtomicWriteThenReadSpiFifo(byte[] dataToSend, uint numBytesToSendAndRead, byte[] rxData, uint rxStartIndex, uint totalThrowaway = 0)
        {
            // The totalThrowaway argument gives the number of leading received bytes to drop,
            // which cover the command and address phase.
            m_spiDevice.SendAndReceiveData(ref dataToSend, numBytesToSendAndRead, ref rxData, rxStartIndex, totalThrowaway);
        }
    }
}
