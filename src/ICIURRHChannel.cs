using System;

namespace Keysight.UXM.Platform.CIU
{    
    #region Interface
    public interface ICIURRHChannel : ICIUChannel, IDisposable, ICIURRHChannelEvents
    {
        /// <summary>
        /// The register number and length go straight to the radio head modem.
        /// </summary>
        void ReadModem(int register, int dataLength, out byte[] data);
        void WriteModem(int register, byte[] data, int offset, int length);
        /// <summary>
        /// rx chooses whether to wait on receive or transmit; the return value tells whether the
        /// wait succeeded within timeout.
        /// </summary>
        bool ModemWait(bool rx, int timeout);

        void EnableAmplitudeTrigger(bool enable, ChannelCardTrigger triggerLine, bool testMode = false);
        void EnableAmplitudeControlTrigger(bool enable, ChannelCardTrigger triggerLine);
        // Runs a trigger test sequence. Both F1 and F2 should be false to disable test trigger.
        // only one consitioner can be set to true at a time
        void ConfigureAmplitudeControlTrigger(bool f1, bool f2, bool testMode = false);

        /// <summary>
        /// Starts a transfer of user FPGA flash data to the radio head. This is a non-blocking method.
        /// </summary>
        /// <param name="headID">Which head to write the file data to.</param>
        /// <param name="flashOffset">Where in the flash of the head to store this information. Head calibrations are currently written at 0x400000.</param>
        /// <param name="uri">Path to the file on the CIU to transfer to the head.</param>
        /// <param name="checksum">Optional. If a string is specified, the driver will compare the SHA1 checksum result after transfer to this value and generate an error if they do not match.</param>
        void HeadCalibrationFileReadStart(ushort headID, uint flashOffset, string uri, string checksum = "");
        /// <summary>
        /// Checks the state of a head cal read operation or null if there isn't one occurring.
        /// </summary>
        /// <param name="headID">Which head to check.</param>
        /// <returns>The SHA1 checksum of the file if transfer has completed.</returns>
        string HeadCalibrationFileReadStatus(ushort headID);

        //Radio head transmitter current consumption. Current sink or source.
        //Used for power consumption measurement.
        bool CurrentSink();

        byte QueryModemGPIO();
    }
    #endregion

    #region Events
    /// <summary>
    /// Hot-swap events pass the new hardware status of the radio head.
    /// </summary>
    public delegate void CIUHotSwapEventHandler(object sender, CIUHotSwapEventArgs e);
    public delegate void CIUChannelCardRRHPowerConsumptionEventHandler(object sender, CIUChannelCardRRHPowerConsumptionArgs e);

    public interface ICIURRHChannelEvents
    {
        event CIUHotSwapEventHandler HotSwap;
        event CIUChannelCardRRHPowerConsumptionEventHandler PowerInformation;
    }
    #endregion
}
