using System;
using System.Linq;
using System.Threading;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Driver for the channel card's temperature sensor. It sits at I2C address 0x48 on the bus at
    /// BaseAddress + 0x080D2000.
    /// </summary>
    internal class AD7747 : XilinxI2C
    {
        private enum AD7747Register : byte
        {
            Status = 0x00,
            VTDataH = 0x04,
            VTSetup = 0x08,
            Configuration = 0x0a,
            Reset = 0xBF
        }

        public AD7747(CIUChannelCard cc, Logger logInstance, CIUVisaClient client)
            : base(logInstance, client, string.Format("AD7747 Channel Card {0}", cc.BoardId),
                   client.BaseAddress + 0x080D2000, 0x48)
        {
        }
        /// <summary>
        /// Soft reset writes the reset register with no payload, then waits 1 ms before the device
        /// is used again.
        /// </summary>
        protected override void DeviceSpecificReset()
        {
            // perform a basic soft reset on the device
            WriteI2CRegister((byte)AD7747Register.Reset, new byte[0] { }, 1000);
            System.Threading.Thread.Sleep(1);
        }

        protected override void DeviceSpecificInit()
        {
            // set the config register to Register 1 mode
            WriteI2CRegister((byte)AD7747Register.Configuration, new byte[] { 0x01 }, 1000);
            // The 1 ms pause separates the configuration write from the VT setup write that
            // follows.
            System.Threading.Thread.Sleep(1);
            // set the VDDMON and VTF
            WriteI2CRegister((byte)AD7747Register.VTSetup, new byte[] { 0x81 }, 1000);
        }

        /// <summary>
        /// Returns the temperature in Celsius and throws CIUException if no result is ready within
        /// 5 seconds. If the I2C lock cannot be taken, it returns 0 without touching the device.
        /// </summary>
        public void QueryTemperature(out double temp)
        {
            const int maxTime = 5;
            Byte[] readBuffer;
            Byte[] tempData = null;

            bool isTemperatureValid = false;

            if (Lock())
            {
                try
                {
                    DateTime before = DateTime.Now;
                    TimeSpan maxTimeout = new TimeSpan(0, 0, maxTime);
                    // make sure the device has a temperature to give back, but do not wait forever
                    while (!isTemperatureValid && (DateTime.Now - before < maxTimeout))
                    {
                        ReadI2CRegister((byte)AD7747Register.Status, out readBuffer, 1, 1000);
                        // Bit 1 of the status register clear means a conversion result is ready;
                        // only then are the three data bytes read.
                        if (!Helpers.IsBitSet(readBuffer[0], 0x01))
                        {
                            isTemperatureValid = true;

                            // read the results form the device registers
                            ReadI2CRegister((byte)AD7747Register.VTDataH, out tempData, 3, 1000);
                        }
                    }

                    // did we have a valid temperature to be read back from the device
                    if (isTemperatureValid)
                    {
                        // rebuild the returned status data to output a temperature in Celsius
                        // refer to the AD7747 datasheet for further information
                        temp = 0;
                        // The 24-bit big-endian reading is divided by 2048 and offset by 4096. For
                        // example, bytes 0x80, 0x0C, 0x80 give 8391808 / 2048 = 4097.5625, minus
                        // 4096, which is 1.5625 C.
                        temp = tempData[0] << 16;
                        temp += tempData[1] << 8;
                        temp += tempData[2];
                        temp /= 2048.00;
                        temp -= 4096;
                    }
                    else
                    {
                        // the AD7747 has not got a valid temperature
                        // send warning and quit
                        throw new CIUException("Timeout querying temperature sensor!");
                    }
                }
                finally
                {
                    // Runs even when the timeout exception is thrown, so the lock is always
                    // released.
                    Unlock();
                }
            }
            else
            {
                // bad I2C lock when querying I2C
                temp = 0;
            }
        }
    }
}
