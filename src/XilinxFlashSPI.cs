/*
 * Moves flash data through VISA queries instead of the SPI registers directly. Each payload is
 * IEEE 488.2 encoded and sent after the command text, and any nonzero query result is logged, then
 * thrown as CIUException.
 */
using System;

namespace Keysight.UXM.Platform.CIU
{
    internal class XilinxFlashSPI : XilinxSPI
    {
        public XilinxFlashSPI(Logger logInstance, CIUVisaClient client, string name, uint baseAddress) : base(logInstance, client, name, baseAddress)
        {
            VISA = client;
        }

        CIUVisaClient VISA { get; set; }

        public void SoftReset()
        {
            base.SoftReset();
        }

        /// <summary>
        /// Only the first length bytes of data are encoded, and the same length is also put in the
        /// command text.
        /// </summary>
        public void SendData(ref byte[] data, uint length)
        {
            if (VISA.Query(string.Format(":FLASH:WR? {0}, ", length), Helpers.EncodeAsIEEE4882(ref data, length)) != 0)
            {
                Log(LogStatus.Exception, "Failed to write flash!");
                throw new CIUException("Failed to write flash!");
            }
        }

        public void SendAndReceiveData(ref byte[] dataToSend, uint numBytesToSendAndRead, ref byte[] rxData, uint rxStartIndex, uint totalThrowaway)
        {
            string data;

            if (VISA.Query(string.Format(":FLASH:RD? {0}, ", numBytesToSendAndRead), out data, Helpers.EncodeAsIEEE4882(ref dataToSend, numBytesToSendAndRead)) == 0)
            {
                // The hex reply must decode to exactly the byte count sent; with 16 sent and 4
                // thrown away, 12 bytes are copied from rawData[4] into rxData starting at
                // rxStartIndex.
                byte[] rawData = Helpers.DecodeHEXString(ref data);

                if (rawData.Length == numBytesToSendAndRead)
                {
                    // Skip unwanted bytes from start of array
                    Array.Copy(rawData, totalThrowaway, rxData, rxStartIndex, numBytesToSendAndRead - totalThrowaway);
                }
                else
                {
                    Log(LogStatus.Exception, "Failed to read expected data length!");
                    throw new CIUException("Failed to read expected data length!");
                }
            }
            else
            {
                Log(LogStatus.Exception, "Failed to write & read flash!");
                throw new CIUException("Failed to write & read flash!");
            }
        }
    }
}
