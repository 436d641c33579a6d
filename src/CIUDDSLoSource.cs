using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text;
using System.Threading;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Manage a CIU DDS LO card instance
    /// </summary>
    internal sealed class CIUDDSLoSource : CIULoCard, ICIUDDSLOSource
    {
        /// <summary>
        /// Service thread for monitoring DDS stuff
        /// </summary>
        Helpers.PeriodicServiceThread _serviceThread = null;

        /// <summary>
        /// DDS channel A identifier
        /// </summary>
        private const int DDSChannelA = 1;

        /// <summary>
        /// DDS channel B identifier
        /// </summary>
        private const int DDSChannelB = 2;

        /// <summary>
        /// Raised when the lock state of the frequency reference changes
        /// </summary>
        public event ReferenceFrequencyLockStateChange ReferenceLockStateChanged;

        /// <summary>
        /// Get the board revision read from the module EEPROM
        /// </summary>
        public string BoardRevision { get; private set; }

        /// <summary>
        /// Get the minimum supported LO card version
        /// </summary>
        private Version MinimumLOVersion
        {
            get
            {
                // IDN responses below version 1.0.2 are checked by QueryIDN against this minimum.
                return new Version(1, 0, 2);
            }
        }

        /// <summary>
        /// Get a value indicating whether a DDS source module was detected
        /// </summary>
        public bool DetectedDDS { get; private set; }

        /// <summary>
        /// Get a value indicating whether a DDS distribution module was detected
        /// </summary>
        public bool DetectedLODistribution { get; private set; }

        /// <summary>
        /// Get the number of channels on the DDS module
        /// </summary>
        private ushort NumDDSChannels
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Get the hardware revision of the module
        /// </summary>
        public uint HWRevision { get; private set; }

        /// <summary>
        /// Get the BRAM offset for requested settings
        /// </summary>
        private uint DDSBRAMOffset
        {
            get
            {
                return 0x2000;
            }
        }

        /// <summary>
        /// Get the BRAM offset for currently applied settings
        /// </summary>
        private uint DDSBRAMOffsetCurrent
        {
            get
            {
                return 0x1020;
            }
        }

        /// <summary>
        /// Get the sub-FPGA version
        /// </summary>
        public uint SlugFPGAVersion { get; private set; }

        /// <summary>
        /// Get the sub-FPGA hardware ID
        /// </summary>
        public uint SlugHardwareID { get; private set; }

        #region Private DDS Helper methods

        /// <summary>
        /// Query the current calibration status of the LO
        /// </summary>
        /// <exception cref="CIUException">Query failed</exception>
        /// <returns>The calibration status the module reports</returns>
        private DDSCalibrationStatus ReadCalibrationStatus()
        {
            DDSCalibrationStatus status = DDSCalibrationStatus.Unknown;

            CIUVisaClient.ScpiErrorCodes err;
            string result;
            if ((err = LOCardInstance.Query(":CALSTATe?", out result)) != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                this.Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", err);
                throw new CIUException(string.Format("Failed to set the LO source frequency! {0}", err));
            }
            else
            {
                // int.Parse throws FormatException on a non-numeric reply. That is not a
                // CIUException.
                int statusCode = int.Parse(result);

                switch (statusCode)
                {
                    case 0:
                        status = DDSCalibrationStatus.NotCalibrated;
                        Log(LogStatus.Warning, "Module reports itself as not calibrated");
                        break;
                    case 1:
                        status = DDSCalibrationStatus.Calibrated;
                        Log(LogStatus.Warning, "Module reports itself as calibrated");
                        break;
                    case 2:
                        status = DDSCalibrationStatus.Unknown;
                        Log(LogStatus.Warning, "Module reports itself as unknown calibration status");
                        // Status 2 is promoted to calibrated when the FPGA firmware is at least
                        // 0x57, because such firmware is taken to carry calibration.
                        if (this.FPGARevision >= this.MinimumSupportedDDSFirmwareVersion)
                        {
                            Log(LogStatus.Warning, "Firmware revision indicates unit is calibrated - assume this is the case.");
                            status = DDSCalibrationStatus.Calibrated;
                        }
                        break;
                    // Any reply other than 0, 1 or 2 throws, so a new firmware status value stops
                    // Connect.
                    default:
                        this.Log(LogStatus.Exception, "Unknown calibration status {0}", status);
                        throw new CIUException(string.Format("Unknown calibration status {0}", status));
                }
            }

            return status;
        }

        /// <summary>
        /// Get the minimum supported firmware version for the DDS PLL module
        /// </summary>
        private uint MinimumSupportedDDSFirmwareVersion
        {
            get
            {
                // initial support for DDS_PLL required firmware version 0x15
                //     - calibration info may 'appear' in later versions, when PLL present...
                //     - initial support for DDS required firmware version 0x39 (57)
                //     - later support for 20GHz required firmware version 0x3D (61)
                //     - minimum DPPC firmware version for DDS required firmware version 0x57 (87)

                return 0x57;
            }
        }

        /// <summary>
        /// Perform a power-up-reset on the module
        /// </summary>
        private void PowerOnReset()
        {
            CIUVisaClient.ScpiErrorCodes err;
            if ((err = LOCardInstance.Query(":PUPRESET?")) != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                Log(LogStatus.Exception, "Failed to power up reset {0}", err);
                throw new CIUException(string.Format("Failed to power up reset{0}", err));
            }

            // Now wait for operation to complete if it has...
            WaitForOperationComplete(DDSChannelA, new TimeSpan(0, 0, 10));
        }

        /// <summary>
        /// Connection-specific implementation for DDS LO
        /// </summary>
        /// <param name="timeout">Timeout while connect() API is called</param>
        protected override void Connect(int timeout)
        {
            // This gets called on both channels, but we only connect once for the 2 card slots
            if (Data.Channel == DDSChannelA)
            {
                Log(LogStatus.Info, "Attempting connection to DDS LO card....");

                this.LOCardInstance = this.Parent.VisaClientManagement.CreateClient(Parent.Address, "hislipDDSLO", "DDSLO", string.Format("CIU{0}LOCARD{1}", this.Parent.Address, this.Data.Id), this.LogInstance, timeout, (uint)Data.Id);
                this.SupportedLO = new LoOscillator[] { LoOscillator.DDS };
                Log(LogStatus.Info, "Created connection to DDS LO card.");
                this.DetectedDDS = false;
                this.DetectedLODistribution = false;
                this.CalibrationStatus = DDSCalibrationStatus.Unknown;
                CIUVisaClient.ScpiErrorCodes scpiStatus;
                // If the interface does not open, the card is treated as absent rather than
                // failing. DetectedDDS then stays false, and no service thread is started later.
                if ((scpiStatus = LOCardInstance.OpenInterface((uint)Data.Id)) == CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    // Create a local to allow connection for the purpose of EEPROM reading/writing
                    string partNumber, serialNumber, firmwareVersion, moduleId;

                    if ((scpiStatus = LOCardInstance.QueryIDN(this.MinimumLOVersion, out partNumber, out moduleId, out serialNumber, out firmwareVersion)) == CIUVisaClient.ScpiErrorCodes.NoError)
                    {
                        Log(LogStatus.Info, "Created initial connection to LO card {0}, {1}, {2}", partNumber, serialNumber, firmwareVersion);

                        // Both the model and the module id must match exactly (ordinal
                        // comparison), or connection fails before any hardware state is changed.
                        if (!partNumber.Equals("E7770", StringComparison.InvariantCulture))
                        {
                            Log(LogStatus.Exception, "Invalid model type - expected E7770 {0}!", partNumber);
                            throw new CIUException(string.Format("Invalid model type - expected E7770 {0}!", partNumber));
                        }

                        if (!moduleId.Equals("hislipDDSLO", StringComparison.InvariantCulture))
                        {
                            Log(LogStatus.Exception, "Invalid LO card hardware {0}!", moduleId);
                            throw new CIUException(string.Format("Invalid LO card hardware {0}!", moduleId));
                        }

                        Serial = serialNumber;
                        this.FWRevision = firmwareVersion;

                        // Note: For backwards compatability, if not programmed, leave as 0's
                        // Get Hardware revision from flash on the PLL module
                        // read register
                        uint hardwareValue;
                        if ((scpiStatus = LOCardInstance.Query(":HWVER?", out hardwareValue)) != CIUVisaClient.ScpiErrorCodes.NoError)
                        {
                            Log(LogStatus.Exception, "Failed to query Hardware Version {0}", scpiStatus);
                            throw new CIUException(string.Format("Failed to query Hardware Version {0}", scpiStatus));
                        }
                        this.HWRevision = hardwareValue;

                        // Read part number, serial number and board revision from the EEPROM
                        string partNumberText = QueryEEPROMString(LOCardInstance, LogInstance, EEPROMParameters.DDSEEPROMPartNumberOffset, EEPROMParameters.DDSEEPROMPartNumberFieldLength);
                        string serialNumberText = QueryEEPROMString(LOCardInstance, LogInstance, EEPROMParameters.DDSEEPROMSerialNumberOffset, EEPROMParameters.DDSEEPROMSerialNumberFieldLength);
                        string boardRevisionText = QueryEEPROMString(LOCardInstance, LogInstance, EEPROMParameters.DDSEEPROMRevisionOffset, EEPROMParameters.DDSEEPROMRevisionFieldLength);

                        // if FW rev = 128 ("ffffffff"), then we have the DDS_DIST module
                        if (uint.MaxValue == this.HWRevision || this.HWRevision == 0)
                        {
                            if ("E7770-66807".Equals(partNumberText, StringComparison.InvariantCulture))
                            {
                                this.DetectedLODistribution = true;
                                this.Serial = serialNumberText;
                                this.BoardRevision = boardRevisionText;
                                this.PartNumber = partNumberText;
                                Log(LogStatus.Info, "Detected DDS Distribution Module {0}, {1}, revision {2}", this.PartNumber, this.Serial, this.BoardRevision);
                            }
                            else
                            {
                                Log(LogStatus.Warning, "Hardware version {0:X}, part number \"{1}\" -  no match, assuming not DDS part", this.HWRevision, partNumberText);
                            }
                        }
                        else
                        {
                            this.DetectedDDS = true;
                            // The source module is marked detected even when the EEPROM part
                            // number does not match. Identity fields then keep the values from the
                            // IDN query.
                            if ("E7770-66806".Equals(partNumberText, StringComparison.InvariantCulture))
                            {
                                this.Serial = serialNumberText;
                                this.BoardRevision = boardRevisionText;
                                this.PartNumber = partNumberText;
                                Log(LogStatus.Info, "Detected DDS Source Module {0}, {1}, revision {2}", this.PartNumber, this.Serial, this.BoardRevision);
                            }
                            else
                            {
                                Log(LogStatus.Warning, "Hardware version {0:X}, part number \"{1}\" -  no match, assuming DDS part, but not programmed yet", this.HWRevision, partNumberText);
                            }
                        }

                        // Only a source module goes on to FPGA, calibration and channel set-up. A
                        // distribution module returns here with no channels configured.
                        if (this.DetectedDDS)
                        {
                            // Assume this, because if it's wrong we wont be able to communicate anyway...
                            this.ReferenceConnectorMode = DDSReferenceConnectorMode.Reference19200MHz;
                            FrequencyReferenceDetected = QueryLockState();

                            if ((scpiStatus = LOCardInstance.Query(":FPGAVER?", out hardwareValue)) != CIUVisaClient.ScpiErrorCodes.NoError)
                            {
                                Log(LogStatus.Exception, "Failed to query FPGA version {0}", scpiStatus);
                                throw new CIUException(string.Format("Failed to query FPGA Version {0}", scpiStatus));
                            }

                            this.FPGARevision = hardwareValue;

                            Log(LogStatus.Info, "DDS FPGA version {0:X}", this.FPGARevision);

                            if (this.MinimumSupportedDDSFirmwareVersion > this.FPGARevision)
                            {
                                Log(LogStatus.Warning, "Require a minimum DDS LO firmware version of {0} - detected {1}", MinimumSupportedDDSFirmwareVersion, this.FPGARevision);
                            }

                            // Determine if we have calibration data to support 'closed' calibration
                            this.CalibrationStatus = this.ReadCalibrationStatus();

                            // The reset must finish before the sub-FPGA registers are read and
                            // before the channels are parked, because it completes asynchronously.
                            // The wait allows up to 10 s on channel 1.
                            this.PowerOnReset();

                            // Get slug version and ID now that the power on reset has completed
                            this.SlugFPGAVersion = this.QueryDDSMemory(MicroblazeBRAMBaseAddress + SlugFPGARevisionRegister);
                            this.SlugHardwareID = this.QueryDDSMemory(MicroblazeBRAMBaseAddress + SlugHardwareIDRegister);
                            Log(LogStatus.Info, "DDS sub-FPGA version {0:X}, ID {1:X}", this.SlugFPGAVersion, this.SlugHardwareID);
                            Log(LogStatus.Info, "DDS extender FPGA version {0:X}", QueryDDSMemory(0x220024));

                            // Now configure each channel to an initial 'off' state
                            for (ushort ch = 0; ch < NumDDSChannels; ch++)
                            {
                                // Now configure a default state for the card~
                                try
                                {
                                    this.ChannelOff((ushort)(ch + 1));
                                }
                                catch (Exception e)
                                {
                                    Log(LogStatus.Exception, "Failed to initially configure card {0}, {1}", ch, e);
                                    throw;
                                }
                            }

                            // Read out calibration data (xml & binary) and determine status
                            try
                            {
                                // Create flash device for checking cal data and/or later flash update
                                var flashDevice = new LoXFlashPrimary(this, (int)MicroblazeBRAMBaseAddress);
                                flashDevice.FlashTrace += FlashDevice_FlashTrace;
                                flashDevice.FlashProgress += FlashDevice_FlashProgress;
                                flashDevice.Init();

                                Log(LogStatus.Info, "Reading calibration data from module....");
                                byte[] xml, bin;
                                DDSCalibrationStatus xmlStatus, binaryStatus;
                                this.FetchCalibrationData(true, out xml, out bin, out xmlStatus, out binaryStatus);
                                Log(LogStatus.Info, string.Format("Calibration status XML: {0}, Binary: {1}", xmlStatus, binaryStatus));
                            }
                            catch
                            {
                                Log(LogStatus.Error, "Unable to read calibration data");
                            }
                        }
                        else
                        {
                            if (this.DetectedLODistribution)
                            {
                                return;
                            }
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Failed to query IDN {0}", scpiStatus);
                        throw new CIUException(string.Format("SCPI query failed {0}", scpiStatus));
                    }
                }
                else
                {
                    Log(LogStatus.Info, "Assuming didn't detect DDS module - scpi response {0}", scpiStatus);
                }
            }
        }

        /// <summary>
        /// Query a text string from the EEPROM located on the LO module
        /// </summary>
        /// <param name="client">Client for communication</param>
        /// <param name="logger">Logger instance for recording</param>
        /// <param name="addr">Read address</param>
        /// <param name="length">Length of field to read</param>
        /// <returns>Results as ASCII string</returns>
        private string QueryEEPROMString(CIUVisaClient client, Logger logger, ushort addr, uint length)
        {
            string result = null;

            // The SPI mux must point at the EEPROM for the read and is returned to the DDS
            // afterwards. A throwing read leaves the mux on the EEPROM.
            this.Parent.ConfigureDDSLOMux((uint)this.Data.Id, CIUManagement.DDSSpiMode.DDS_EEPROM);
            var data = QueryEEPROM(client, logger, addr, length, true);

            this.Parent.ConfigureDDSLOMux((uint)this.Data.Id, CIUManagement.DDSSpiMode.DDS);

            // Convert to string
            if (data != null && data.Length > 0)
            {
                // Assume ascii here, not sure if UTF could have issues being converted to string
                result = System.Text.Encoding.ASCII.GetString(data);
                // Trailing NUL characters are trimmed so a short field reads as its text alone. A
                // null or empty read returns null, not an empty string.
                result = result.TrimEnd(new char[] { (char)0 });
            }

            return result;
        }

        /// <summary>
        /// Query a fixed length EEPROM location on the DDS LO card
        /// </summary>
        /// <param name="client">Client for communication</param>
        /// <param name="logger">Logger instance for recording</param>
        /// <param name="addr">Read address</param>
        /// <param name="length">Length of field to read</param>
        /// <param name="stripPadChars">If true and valid ASCII data is assume, read data is encoded to a string and trim end</param>
        /// <returns>Array of data bytes or null is none returned</returns>
        private static byte[] QueryEEPROM(CIUVisaClient client, Logger logger, ushort addr, uint length, bool stripPadChars)
        {
            byte[] data = null;

            // With the 16-byte alignment check below, valid start addresses are 0, 16, 32 up to
            // 112 in the 128-byte EEPROM.
            if (addr > 124)
            {
                logger.Log(LogStatus.Exception, "Query EEPROM - address out of range {0}", addr);
                throw new CIUException(string.Format("Query EEPROM - address out of range {0}", addr));
            }

            if (addr % EEPROMParameters.DDSPageSizeBytes != 0)
            {
                logger.Log(LogStatus.Exception, "EEPROM write address must be page aligned! - passed {0}", addr);
                throw new InvalidProgramException();
            }

            CIUVisaClient.ScpiErrorCodes err;
            string result;

            // Read full pages from the EEPROM
            uint loopCount = length / EEPROMParameters.DDSPageSizeBytes;
            uint bytesRead = 0;
            if (length % EEPROMParameters.DDSPageSizeBytes != 0)
            {
                loopCount++;
            }

            for (int ii = 0; ii < loopCount; ii++)
            {
                // The final chunk asks only for the remainder, so the device never reads past the
                // requested length.
                uint requestedLength = (length - bytesRead) >= EEPROMParameters.DDSPageSizeBytes ? EEPROMParameters.DDSPageSizeBytes : length - bytesRead;
                if (
                    (err = client.Query(string.Format(":EEPROM:RD? {0}, {1}", addr + bytesRead, requestedLength), out result)) !=
                    CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    logger.Log(LogStatus.Exception, "Failed to query EEPROM {0}, {1}", addr, err);
                    throw new CIUException(string.Format("Failed to query EEPROM {0}, {1}", addr, err));
                }

                var chunk = Helpers.DecodeHEXString(ref result);

                // strip 'pad bytes' of undesired results
                if (stripPadChars)
                {
                    bool stop = false;

                    // Walks back from the end of the chunk, dropping 0xFF pad bytes.
                    // requestedLength shrinks to match, so bytesRead counts only kept bytes.
                    for (int bb = (int)requestedLength - 1; bb >= 0 && !stop; bb--)
                    {
                        if (EEPROMParameters.EEPROMPadByte == chunk[bb])
                        {
                            Array.Resize(ref chunk, bb);
                            requestedLength--;
                        }
                        else
                        {
                            stop = true;
                        }
                    }
                }

                // The next read address advances by the kept byte count.
                bytesRead += requestedLength;
                // Should check 'trim flag' and return empty array to indicate end...
                // Add to results array
                if (null == data)
                {
                    data = new byte[requestedLength];
                    Array.Copy(chunk, data, requestedLength);
                }
                else
                {
                    // The result grows chunk by chunk; each chunk is appended after the bytes
                    // already kept.
                    Array.Resize(ref data, (int)bytesRead);
                    Array.Copy(chunk, 0, data, bytesRead - requestedLength, requestedLength);
                }
            }

            // Returns null when length is zero, because no chunk is read.
            return data;
        }


        /// <summary>
        /// Write data to a DDS LO module's EEPROM
        /// </summary>
        /// <param name="parent">Parent system instance</param>
        /// <param name="slot">Slot number</param>
        /// <param name="offset">Offset in EEPROM</param>
        /// <param name="data">Data to write (array length must be a multiple of 4)</param>
        /// <returns>True if completed successfully</returns>
        internal static bool WriteDeviceEEPROM(CIUManagement parent, ushort slot, ushort offset, byte[] data)
        {
            bool ret = false;
            parent.LogInstance.Log(LogStatus.ApiEnter, "ICIUDDSLOCard.WriteDeviceEEPROM({0},{1:X2},{2})", slot, offset, Helpers.ByteArrayToHexString(data, 0, data.Length));
            // Ensure that the CIU has not currently enumerated
            // No matter what, it should be controlled from the SLOTx pointers, which are part of the instantiated system...
            // easy side is the 'bootstrapLocations' local struct is a plan from which comms can be created...
            if (parent.LoCards != null || parent.ChannelCards != null)
            {
                parent.LogInstance.Log(LogStatus.Exception, "LoCards non-null - system should not be enumerated for this API!");
                throw new CIUException("LoCards non-null - system should not be enumerated for this API!");
            }

            // Select from the perspective of the DDS driver
            parent.ConfigureDDSLOMux(slot, CIUManagement.DDSSpiMode.DDS);

            // Create basic SCPI client
            CIUVisaClient eepromClient = parent.VisaClientManagement.CreateClient(parent.Address, "hislipDDSLO", "DDSLO", string.Format("CIU{0}LOCARD{1}_EEPROM", parent.Address, slot), parent.LogInstance, 10000 /* 10 second timeout here */, slot);
            try
            {
                if (eepromClient.OpenInterface(slot) == CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    parent.ConfigureDDSLOMux(slot, CIUManagement.DDSSpiMode.DDS_EEPROM);
                    UpdateEEPROM(eepromClient, parent.LogInstance, offset, data);
                    ret = true;
                }
            }
            finally
            {
                // The mux is returned to the legacy setting whether or not the interface opened or
                // the EEPROM write threw.
                parent.ConfigureDDSLOMux(slot, CIUManagement.DDSSpiMode.Legacy);

                // The temporary client is always removed, so a later call can create one under the
                // same name.
                parent.VisaClientManagement.RemoveClient(eepromClient);
            }

            parent.LogInstance.Log(LogStatus.ApiExit, "ICIUDDSLOCard.WriteDeviceEEPROM() : {0}", ret);
            return ret;
        }

        /// <summary>
        /// Read data from a DDS LO module's EEPROM
        /// </summary>
        /// <param name="parent">Parent system instance</param>
        /// <param name="slot">Slot number</param>
        /// <param name="offset">Offset in EEPROM</param>
        /// <param name="length">Number of bytes to read</param>
        /// <returns>Read array, or null on failure</returns>
        internal static byte[] ReadDeviceEEPROM(CIUManagement parent, ushort slot, ushort offset, ushort length)
        {
            byte[] data = null;
            parent.LogInstance.Log(LogStatus.ApiEnter, "ICIUDDSLOCard.ReadDeviceEEPROM({0},{1:X2})", slot, offset);
            // Ensure that the CIU has not currently enumerated
            // No matter what, it should be controlled from the SLOTx pointers, which are part of the instantiated system...
            // easy side is the 'bootstrapLocations' local struct is a plan from which comms can be created...
            if (parent.LoCards != null || parent.ChannelCards != null)
            {
                parent.LogInstance.Log(LogStatus.Exception, "LoCards non-null - system should not be enumerated for this API!");
                throw new CIUException("LoCards non-null - system should not be enumerated for this API!");
            }

            // Select from the perspective of the DDS driver
            parent.ConfigureDDSLOMux(slot, CIUManagement.DDSSpiMode.DDS);

            // Create basic SCPI client
            CIUVisaClient eepromClient = parent.VisaClientManagement.CreateClient(parent.Address, "hislipDDSLO", "DDSLO", string.Format("CIU{0}LOCARD{1}_EEPROM", parent.Address, slot), parent.LogInstance, 10000 /* 10 second timeout here */, slot);
            try
            {
                if (eepromClient.OpenInterface(slot) == CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    parent.ConfigureDDSLOMux(slot, CIUManagement.DDSSpiMode.DDS_EEPROM);
                    // With no pad stripping, the raw bytes including any 0xFF are returned. Null
                    // means the interface did not open.
                    data = QueryEEPROM(eepromClient, parent.LogInstance, offset, length, false);
                }
            }
            finally
            {
                // wire back to default state, also when the read threw
                parent.ConfigureDDSLOMux(slot, CIUManagement.DDSSpiMode.Legacy);

                parent.VisaClientManagement.RemoveClient(eepromClient);
            }

            parent.LogInstance.Log(LogStatus.ApiExit, "ICIUDDSLOCard.ReadDeviceEEPROM() : {0}", Helpers.ByteArrayToHexString(data, 0, data == null ? 0 : data.Length));
            return data;
        }

        /// <summary>
        /// Update a DDS LO module's EEPROM
        /// </summary>
        /// <param name="client">Client for communication</param>
        /// <param name="logger">Logger instance for recording</param>
        /// <param name="addr">Write address</param>
        /// <param name="data">Data to write</param>
        private static void UpdateEEPROM(CIUVisaClient client, Logger logger, ushort addr, byte[] data)
        {
            // Check multiple of 4 bytes
            if (data.Length % 4 != 0)
            {
                logger.Log(LogStatus.Exception, "EEPROM write length must be aligned! - passed {0}:{1}", addr, data.Length);
                throw new InvalidProgramException();
            }

            if (addr % EEPROMParameters.DDSPageSizeBytes != 0)
            {
                logger.Log(LogStatus.Exception, "EEPROM write address must be page aligned! - passed {0}", addr);
                throw new InvalidProgramException();
            }

            if (addr > 124)
            {
                logger.Log(LogStatus.Exception, "Update EEPROM - address out of range {0}", addr);
                throw new CIUException(string.Format("Update EEPROM - address out of range {0}", addr));
            }

            // Write full pages to the EEPROM
            int loopCount = data.Length / EEPROMParameters.DDSPageSizeBytes;
            int writeIndx = 0;
            if (data.Length % EEPROMParameters.DDSPageSizeBytes != 0)
            {
                loopCount++;
            }

            for (int ii = 0; ii < loopCount; ii++)
            {
                CIUVisaClient.ScpiErrorCodes err;

                if (
                    (err = client.Query(string.Format(":EEPROM:WR? {0}, ", addr),
                        Helpers.EncodeAsIEEE4882(ref data, (uint)(data.Length - writeIndx >= EEPROMParameters.DDSPageSizeBytes ? EEPROMParameters.DDSPageSizeBytes : data.Length - writeIndx), (uint)writeIndx))) !=
                            CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    logger.Log(LogStatus.Exception, "Failed to update EEPROM {0}, {1}", addr, err);
                    throw new CIUException(string.Format("Failed to update EEPROM {0}, {1}", addr, err));
                }

                // Device address and source index advance together, so each page lands at the
                // matching offset.
                addr += EEPROMParameters.DDSPageSizeBytes;
                writeIndx += EEPROMParameters.DDSPageSizeBytes;
            }
        }

        #region private members

        /// <summary>
        /// Get the FPGA revision from the unit
        /// </summary>
        public uint FPGARevision { get; private set; }

        /// <summary>
        /// Get the polling frequency for the HW monitor
        /// </summary>
        private uint HWPollFrequency { get; set; }

        /// <summary>
        /// Monitor the DDS (and update the "available" var every now and again).
        /// </summary>
        private void DDSService(object arg)
        {
            // Check temperatures
            for (ushort ii = 0; ii < NumTemperatureSensors; ii++)
            {
                try
                {
                    double temp = ReadTemperature(ii);

                    // A reading exactly at 82.0 degrees counts as over the limit and raises the
                    // event.
                    if (temp < MaximumOperatingTemperature)
                    {
                        Log(LogStatus.Info, "DDS sensor {0} reports temperature as {1}", ii + 1, temp);
                    }
                    else
                    {
                        Log(LogStatus.Error, "DDS sensor {0} reports temperature as {1} - this exceeds the maximum operating temperature of {2}", ii + 1, temp, MaximumOperatingTemperature);
                        TemperatureOverLimit?.Invoke(this, ii, temp);
                    }
                }
                    // If we catch any exception, we should just 'ignore'...
                catch { }
            }

            try
            {
                // Update lock state
                bool newLockState;

                newLockState = QueryLockState();
                // The lock-change event fires only on a transition, not on every poll.
                if (newLockState != FrequencyReferenceDetected)
                {
                    FrequencyReferenceDetected = newLockState;
                    ReferenceLockStateChanged?.Invoke(this, FrequencyReferenceDetected);
                }

                // Check some DDS registers
                CheckDDSRegisters();
            }
            catch (VisaException eVisa)
            {
                Log(LogStatus.Exception, "VISA exception polling DDS status {0}", eVisa);
            }
        }

        /// <summary>
        /// Check various registers
        /// </summary>
        private void CheckDDSRegisters()
        {
            // Power disable registers.  Normally these are static and we could just check once on startup,
            // but as a bit of sanity, check all
            uint powerDisableStatus = QueryDDSMemory(0x306000);
            bool failed = false;
            // Bits 1 to 6 of the power-disable register are all expected set. Bit 0 and higher
            // bits are not checked.
            for (byte bb = 1; bb <= 6; bb++)
            {
                if (!powerDisableStatus.IsBitSet(bb))
                {
                    failed = true;
                }
            }

            if (failed)
            {
                Log(LogStatus.Error, "One or more VADJ_PDnx bits are not set and should be: {0:X4}", powerDisableStatus);
            }

            // Check overvoltage status registers
            // Note: These don't exist for REV0 LO cards, but the values we read with read as zero.
            uint channelAStatus = QueryDDSMemory(0x22801C);
            uint channelBStatus = QueryDDSMemory(0x42801C);
            if (channelAStatus != 0)
            {
                Log(LogStatus.Warning, "Channel A Status {0:X4} - expected 0", channelAStatus);
            }
            if (channelBStatus != 0)
            {
                Log(LogStatus.Warning, "Channel B Status {0:X4} - expected 0", channelBStatus);
            }
        }

        /// <summary>
        /// Check the currently applied settings - via BRAM
        /// </summary>
        /// <param name="requested">BRAM address for require values</param>
        /// <param name="frequencyHz">Currently applied frequency</param>
        /// <param name="power">Current applied power</param>
        /// <param name="att1">Current attenuation #1</param>
        /// <param name="att2">Current attenuation #2</param>
        private void CheckAppliedSettings(bool requested, out ulong frequencyHz, out double power, out double att1, out double att2)
        {
            uint bramBase;
            // True reads the requested settings at offset 0x2000; false reads those currently
            // applied at 0x1020.
            if (requested)
            {
                bramBase = MicroblazeBRAMBaseAddress + DDSBRAMOffset;
            }
            else
            {
                bramBase = MicroblazeBRAMBaseAddress + DDSBRAMOffsetCurrent;
            }

            // Frequency
            uint lower = QueryDDSMemory(bramBase + WyvernLowerFreqOffset);
            uint upper = QueryDDSMemory(bramBase + WyvernUpperFreqOffset);

            // Rebuilds the 64-bit frequency from the two BRAM words. Upper 4 and lower 0xA817C800
            // give 0x4A817C800 = 20,000,000,000 Hz.
            frequencyHz = upper;
            frequencyHz = frequencyHz << 32;

            frequencyHz = frequencyHz | lower;

            // Power
            uint powerVal = QueryDDSMemory(bramBase + WyvernPowerOffset);

            // Power is stored as a 32-bit two's complement integer in dBm. 0xFFFFFFF6 has bit 31
            // set; inverting gives 9, adding 1 gives 10, so the power is -10.
            if (powerVal.IsBitSet(31))
            {
                // 1's complement mask, note sign bit...
                powerVal = ~powerVal;
                // Add 1 for 2s complement
                powerVal++;

                // Subtracting the magnitude restores the sign lost when the value is held as an
                // unsigned integer.
                power = 0.0 - powerVal;
            }
            else
            {
                power = powerVal;
            }

            uint att = QueryDDSMemory(bramBase + WyvernAttOffset);

            // Attenuation word layout, matching SetDDSAttenuation: bits 17 and up hold whole dB of
            // attenuator 1, bit 16 is its 0.5 dB step, bits 1 and up hold whole dB of attenuator
            // 2, and bit 0 is its 0.5 dB step. 0x150006 decodes to 10.5 dB and 3 dB.
            att1 = att.ExtractBits(17, 15);
            att2 = att.ExtractBits(1, 15);

            // See if we are dealing with 1/2 attenuation
            if (att.IsBitSet(16))
            {
                att1 += 0.5;
            }
            if (att.IsBitSet(0))
            {
                att2 += 0.5;
            }
        }

        /// <summary>
        /// Check the currently applied settings - via BRAM (For PLL module)
        /// </summary>
        /// <param name="requested">BRAM address for requested values</param>
        /// <param name="frequencyHz">Currently applied frequency</param>
        /// <param name="power">Current applied power</param>
        private void CheckAppliedSettings(bool requested, out ulong frequencyHz, out double power)
        {
            double att1, att2;
            // On ordinary DDS, power is not actually set by BRAM, which is why we need to 'route' to the non-power variant.
            CheckAppliedSettings(requested, out frequencyHz, out power, out att1, out att2);
        }

        private void ApplyDDSChanges(ushort channelId, LoOscillator oscillator)
        {
            // Write is just a case of firing the appropriate SCPI command
            CIUVisaClient.ScpiErrorCodes err;
            // Applying with oscillator NONE marks the lock status false even on success. A failed
            // apply always clears the lock status before throwing.
            if ((err = LOCardInstance.Query(string.Format(":ACTION? {0}, {1}", channelId, DDSBRAMOffset))) != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                SetLockStatus(oscillator, false);
                Log(LogStatus.Exception, "Failed to set the LO source changes! {0}", err);
                throw new CIUException(string.Format("Failed to set the LO source changes! {0}", err));
            }
            else
            {
                if (LoOscillator.NONE != oscillator)
                {
                    SetLockStatus(oscillator, true);
                }
                else
                {
                    SetLockStatus(oscillator, false);
                }
            }
        }

        /// <summary>
        /// Set the power for the DDS LO
        /// </summary>
        /// <param name="channelId">Channel to operate on</param>
        /// <param name="power">Power in dBm</param>
        /// <exception cref="ArgumentOutOfRangeException">Invalid power specified</exception>
        /// <exception cref="CIUException">Operation on target failed</exception>
        private void SetDDSPower(ushort channelId, double power)
        {
            // Casting to int truncates toward zero, so -10.7 dBm is sent as -10. The later (uint)
            // cast sends the two's complement form, so -10 goes out as 4294967286.
            // CheckAppliedSettings decodes that form back to -10.
            int pwr = (int)power;

            // The range check uses the unrounded value, so -20.0 to 0.0 inclusive is accepted.
            // Power stores the requested double, not the truncated value that was sent.
            if (power >= DDSMinPowerDecibels && power <= DDSMaxPowerDecibels)
            {
                CIUVisaClient.ScpiErrorCodes err;

                if ((err = LOCardInstance.Query(string.Format(":POWer:WR? {0}, {1}, {2}", channelId, (uint)pwr, DDSBRAMOffset))) != CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    this.Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", err);
                    throw new CIUException(string.Format("Failed to set the LO source frequency! {0}", err));
                }
            }
            else
            {
                this.Log(LogStatus.Exception, "When using DDS, power can only be between {0} and {1} dB", DDSMinPowerDecibels, DDSMaxPowerDecibels);
                throw new ArgumentOutOfRangeException(string.Format("When using DDS, power can only be between {0} and {1} dB", DDSMinPowerDecibels, DDSMaxPowerDecibels), "loFrequency");
            }

            Power = power;
        }

        /// <summary>
        /// Set the attenuation for the DDS LO
        /// </summary>
        /// <param name="channelId">Channel to operate on</param>
        /// <param name="attenuator1">Attenuation #1 in dB</param>
        /// <param name="attenuator2">Attenuation #2 in dB</param>
        /// <exception cref="ArgumentOutOfRangeException">Invalid attenuation specified</exception>
        /// <exception cref="CIUException">Operation on target failed</exception>
        private void SetDDSAttenuation(ushort channelId, double attenuator1, double attenuator2)
        {
            if (attenuator1 >= DDSMinAttenuationDecibels && attenuator1 <= DDSMaxAttenuationDecibels &&
                attenuator2 >= DDSMinAttenuationDecibels && attenuator2 <= DDSMaxAttenuationDecibels)
            {
                // Really, we should check for the same freq and power and not do anything here...

                // Expand out the attenuation values
                if (0.5 == Helpers.GetFractional(attenuator1) || 0.0 == Helpers.GetFractional(attenuator1))
                {
                    if (0.5 == Helpers.GetFractional(attenuator2) || 0.0 == Helpers.GetFractional(attenuator2))
                    {
                        CIUVisaClient.ScpiErrorCodes err;
                        uint compressedResults = 0;
                        // Packs both attenuators into one word. Attenuator 1 = 10.5 and attenuator
                        // 2 = 3 give 10<<17 | 1<<16 | 3<<1 = 0x150006. The (uint) cast drops the
                        // 0.5, and the separate bit restores it.
                        compressedResults.InsertBits((uint)attenuator1, 17, 15);
                        compressedResults.ApplyBitValue(16, 0.5 == Helpers.GetFractional(attenuator1));
                        compressedResults.InsertBits((uint)attenuator2, 1, 15);
                        compressedResults.ApplyBitValue(0, 0.5 == Helpers.GetFractional(attenuator2));

                        if ((err = LOCardInstance.Query(string.Format(":ATT:WR? {0}, {1}, {2}", channelId, compressedResults, DDSBRAMOffset))) != CIUVisaClient.ScpiErrorCodes.NoError)
                        {
                            this.Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", err);
                            throw new CIUException(string.Format("Failed to set the LO source frequency! {0}", err));
                        }
                    }
                    else
                    {
                        this.Log(LogStatus.Exception, "When using DDS, attenuation can only be multiples of .5 dB");
                        throw new ArgumentException("When using DDS, attenuation can only be multiples of .5 dB");
                    }
                }
                else
                {
                    this.Log(LogStatus.Exception, "When using DDS, attenuation can only be multiples of .5 dB");
                    throw new ArgumentException("When using DDS, attenuation can only be multiples of .5 dB");
                }
            }
            else
            {
                this.Log(LogStatus.Exception, "When using DDS, attenuation can only be between {0} and {1} dB", DDSMinAttenuationDecibels, DDSMaxAttenuationDecibels);
                throw new ArgumentOutOfRangeException(string.Format("When using DDS, attenuation can only be between {0} and {1} dB", DDSMinAttenuationDecibels, DDSMaxAttenuationDecibels), "attenuation");
            }

            // The stored attenuations change only after the device accepted the write. A rejected
            // or failed request leaves the previous values.
            _attenuations[0] = attenuator1;
            _attenuations[1] = attenuator2;
        }

        /// <summary>
        /// Load a channel on the DDS module with start-up settings
        /// </summary>
        /// <param name="channel">DDS channel actual ID (1-8)</param>
        private void SetupDDSChannel(ushort channel)
        {
            CIUVisaClient.ScpiErrorCodes err;
            if ((err = LOCardInstance.Query(string.Format(":SETUP? {0}", channel))) != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                this.Log(LogStatus.Exception, "Failed to set-up card {0}, {1}", channel, err);
                throw new CIUException(string.Format("Failed to set-up card {0}, {1}", channel, err));
            }
        }

        /// <summary>
        /// Set the frequency associated with the DDS LO
        /// </summary>
        /// <param name="channelId">Channel to operate on</param>
        /// <param name="loFrequencyHz">Frequency to set in hertz</param>
        /// <exception cref="ArgumentOutOfRangeException">Invalid frequency specified</exception>
        /// <exception cref="CIUException">Operation on target failed</exception>
        private void SetDDSFrequency(ushort channelId, ulong loFrequencyHz, bool isInternal)
        {
            // Users are limited to 500 to 20,000 MHz inclusive. Internal callers may also use the
            // exact park frequency.
            if ((loFrequencyHz >= DDSMinFreqHz && loFrequencyHz <= DDSMaxFreqHz) || (isInternal && loFrequencyHz == DDSOffMinFreqHz))
            {
                CIUVisaClient.ScpiErrorCodes err;

                // The command takes the upper 32 bits of the frequency first, then the lower 32
                // bits. For 20,000 MHz = 20,000,000,000 Hz = 0x4A817C800, the first value sent is
                // 4 and the second is 0xA817C800.
                var upper = (uint)((loFrequencyHz >> 32) & 0xFFFFFFFF);
                // The lower 32 bits of the frequency go in the second frequency argument of the
                // command.
                var lower = (uint)(loFrequencyHz & 0xFFFFFFFF);

                if ((err = LOCardInstance.Query(string.Format(":FREQuency:WR? {0}, {1}, {2}, {3}", channelId, upper, lower, DDSBRAMOffset))) != CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", err);
                    throw new CIUException(string.Format("Failed to set the LO source frequency! {0}", err));
                }
            }
            else
            {
                Log(LogStatus.Exception, "When using DDS, frequency can only be between {0} and {1} MHz", DDSMinFreqHz, DDSMaxFreqHz);
                throw new ArgumentOutOfRangeException(string.Format("When using DDS, frequency can only be between {0} and {1} MHz", DDSMinFreqHz, DDSMaxFreqHz), "loFrequency");
            }
            FrequencyHz = loFrequencyHz;
        }


        /// <summary>
        /// Query the status of the last command against the WYVERN
        /// </summary>
        internal uint QueryWyvernLastCommandStatus(ushort ch)
        {
            switch (ch)
            {
                case DDSChannelA:
                    return QueryDDSMemory(MicroblazeBRAMBaseAddressChannelA + WyvernLastCommandStatusRegister);
                case DDSChannelB:
                    return QueryDDSMemory(MicroblazeBRAMBaseAddressChannelB + WyvernLastCommandStatusRegister);
                default:
                    throw new InvalidProgramException("Invalid channel ID!");
            }
        }

        /// <summary>
        /// Query the status of the last command against the WYVERN
        /// </summary>
        internal uint QueryWyvernLastCommandStatus()
        {
            return QueryWyvernLastCommandStatus((ushort)Data.Channel);
        }

        /// <summary>
        /// Query the error status of the last command against the WYVERN
        /// </summary>
        /// <returns></returns>
        internal uint QueryWyvernCommandSpecificError(ushort ch)
        {
            switch (ch)
            {
                case DDSChannelA:
                    return QueryDDSMemory(MicroblazeBRAMBaseAddressChannelA + WyvernLastCommandSpecificErrorRegister);
                case DDSChannelB:
                    return QueryDDSMemory(MicroblazeBRAMBaseAddressChannelB + WyvernLastCommandSpecificErrorRegister);
                default:
                    throw new InvalidProgramException("Invalid channel ID!");
            }
        }

        /// <summary>
        /// Query the error status of the last command against the WYVERN
        /// </summary>
        /// <returns></returns>
        internal uint QueryWyvernCommandSpecificError()
        {
            return QueryWyvernCommandSpecificError((ushort)Data.Channel);
        }

        /// <summary>
        /// Update the status register for the Wyvern
        /// </summary>
        /// <param name="status"></param>
        internal void UpdateWyvernLastCommandStatus(uint status)
        {
            // This write uses the current instance's channel base, unlike the per-channel query
            // overloads.
            UpdateDDSMemory(MicroblazeBRAMBaseAddress + WyvernLastCommandStatusRegister, status);
        }

        /// <summary>
        /// Update the carrier mailbox register
        /// </summary>
        /// <param name="data"></param>
        internal void UpdateCarrierMailbox(uint data)
        {
            UpdateDDSMemory(WyvernMailbox, data);
        }

        /// <summary>
        /// Write a piece of data to the carrier command buffer
        /// </summary>
        /// <param name="address">The 32-bit address in BRAM</param>
        /// <param name="data">Data to write into the buffer</param>
        internal void WriteCarrierBRAM(uint address, uint data)
        {
            // Only the 64 KiB window starting at this channel's BRAM base is accepted. For channel
            // 1 that is 0x200000 up to 0x20FFFF.
            if (address >= MicroblazeBRAMBaseAddress && address < MicroblazeBRAMBaseAddress + MicroblazeBRAMRange)
            {
                UpdateDDSMemory(address, data);
            }
            else
            {
                Log(LogStatus.Exception, "Address {0} is out of BRAM range!", address);
                throw new InvalidProgramException(string.Format("Address {0} is out of BRAM range!", address));
            }
        }

        /// <summary>
        /// Check if the underlying board supports enhanced flash (fa_micron) read functions from carrier BRAM
        /// </summary>
        internal bool CheckEnhancedFlashReadSupported()
        {
            bool isSupported = false;

            uint hostFlashCommandSupportRegister = QueryDDSMemory(MicroblazeBRAMBaseAddress + SupportEnhancedFlashFunctionsCMD);
            // Only the exact value 1 means enhanced flash reads are supported.
            if (hostFlashCommandSupportRegister == 0x00000001)
            {
                isSupported = true;
            }
            return isSupported;
        }

        /// <summary>
        /// Read a piece of data from the carrier command buffer
        /// </summary>
        /// <param name="address">The 32-bit address in BRAM</param>
        /// <returns>Data read from the buffer</returns>
        internal uint ReadCarrierBRAM(uint address)
        {
            if (address >= MicroblazeBRAMBaseAddress && address < MicroblazeBRAMBaseAddress + MicroblazeBRAMRange)
            {
                return QueryDDSMemory(address);
            }
            else
            {
                Log(LogStatus.Exception, "Address {0} is out of BRAM range!", address);
                throw new InvalidProgramException(string.Format("Address {0} is out of BRAM range!", address));
            }
        }

        #region Macro helpers

        /// <summary>
        /// Get the time allowed for a channel set-up to complete
        /// </summary>
        private TimeSpan DDSChannelSetupTimeout
        {
            get
            {
                return new TimeSpan(0, 0, 10);
            }
        }

        private bool WaitForOperationComplete(ushort ch, TimeSpan timeout)
        {
            bool timeoutReached = true;
            bool errorReported = false;
            DateTime start = DateTime.Now;
            // Polls the channel's last-command status until it leaves the in-progress state or the
            // timeout expires. The loop sleeps 250 ms only while a command is in progress. An
            // unknown status is polled again at once and logged on every pass.
            while (timeoutReached && (DateTime.Now - start) < timeout)
            {
                var status = QueryWyvernLastCommandStatus(ch);
                switch (status)
                {
                    // Idle counts as completion, with a warning, so a command the firmware never
                    // reported as running does not stall the caller for the whole timeout.
                    case LastCommandStatus.STATUS_IDLE:
                        timeoutReached = false;
                        Log(LogStatus.Warning, string.Format("CH{0} idle state - expected success (after {1})", ch, DateTime.Now - start));
                        break;

                    case LastCommandStatus.STATUS_LASTCMD_SUCCESS:
                        timeoutReached = false;
                        break;

                    case LastCommandStatus.STATUS_LASTCMD_ERROR:
                        timeoutReached = false;
                        errorReported = true;
                        uint reason;
                        // The specific error register is read only after an error status. Codes
                        // not in this table are logged as a bare hex value.
                        reason = QueryWyvernCommandSpecificError(ch);
                        string reasonText = null;
                        switch (reason)
                        {
                            case 0x00000000:
                                {
                                    reasonText = "NoError";
                                    break;
                                }
                            case 0x00000001:
                                {
                                    reasonText = "CarrierNotReady";
                                    break;
                                }
                            case 0x00000002:
                                {
                                    reasonText = "CarrierMismatch";
                                    break;
                                }
                            case 0x00000008:
                                {
                                    reasonText = "SlugNotFound";
                                    break;
                                }
                            case 0x00000010:
                                {
                                    reasonText = "SlugNotReady";
                                    break;
                                }
                            case 0x00000020:
                                {
                                    reasonText = "SlugMismatch";
                                    break;
                                }
                            case 0x00000040:
                                {
                                    reasonText = "WyvernNotFound";
                                    break;
                                }
                            case 0x00000080:
                                {
                                    reasonText = "WyvernNotReady";
                                    break;
                                }
                            case 0x00000100:
                                {
                                    reasonText = "PlaygroundNotFound";
                                    break;
                                }
                            case 0x00000200:
                                {
                                    reasonText = "PlaygroundError";
                                    break;
                                }
                            case 0x00000400:
                                {
                                    reasonText = "PlaygroundMismatch";
                                    break;
                                }
                            case 0x00000800:
                                {
                                    reasonText = "FlashFailure";
                                    break;
                                }
                            case 0x00010000:
                                {
                                    reasonText = "OpcodeInvalid";
                                    break;
                                }
                            case 0x00020000:
                                {
                                    reasonText = "ParameterInvalid";
                                    break;
                                }
                            case 0x00040000:
                                {
                                    reasonText = "Timeout";
                                    break;
                                }
                            case 0x00080000:
                                {
                                    reasonText = "CalDataInvalid";
                                    break;
                                }
                            default:
                                {
                                    break;
                                }
                        }

                        if (reasonText != null)
                        {
                            Log(LogStatus.Error, string.Format("Error waiting for command to complete on CH{0} after {1} - status code 0x{2:X4} ({3})", ch, (DateTime.Now - start), reason, reasonText));
                        }
                        else
                        {
                            Log(LogStatus.Error, string.Format("Error waiting for command to complete on CH{0} after {1} - status code 0x{2:X4}", ch, (DateTime.Now - start), reason));
                        }
                        break;
                    case LastCommandStatus.STATUS_LASTCMD_IN_PROGRESS:
                        Thread.Sleep(new TimeSpan(0, 0, 0, 0, 250));
                        break;

                    default:
                        Log(LogStatus.Warning, string.Format("CH{0} unknown state {1} - expected success (after {2})", ch, status, (DateTime.Now - start)));
                        break;
                }
            }

            if (timeoutReached)
            {
                Log(LogStatus.Error, string.Format("Timeout waiting for command to complete on CH{0} (after {1})", ch, (DateTime.Now - start)));
            }
            else if (errorReported == false)
            {
                Log(LogStatus.Info, string.Format("Command complete on CH{0} after {1}", ch, (DateTime.Now - start)));
            }
            else
            {
                // report OverVolt monitors (if necessary)
                uint dgs0 = QueryDigitalGeneralStatus0(ch);
                Log(LogStatus.Info, string.Format("CH{0} status: 0x{1:X4}", ch, dgs0));
                if (dgs0.IsBitSet(1))
                {
                    Log(LogStatus.Error, string.Format("CH{0} OverVoltAoutpHigh!", ch));
                }
                if (dgs0.IsBitSet(2))
                {
                    Log(LogStatus.Error, string.Format("CH{0} OverVoltAoutpLow!", ch));
                }
                if (dgs0.IsBitSet(3))
                {
                    Log(LogStatus.Error, string.Format("CH{0} OverVoltAoutnHigh!", ch));
                }
                if (dgs0.IsBitSet(4))
                {
                    Log(LogStatus.Error, string.Format("CH{0} OverVoltAoutnLow!", ch));
                }
            }
            // True only for success or idle before the timeout. Callers in this file ignore the
            // result and rely on the log.
            return (!timeoutReached && !errorReported);
        }


        /// <summary>
        /// Parks a channel. The channel is set up and allowed up to 10 s to finish, then set to the
        /// 20,101 MHz park frequency and minimum power, then applied with no oscillator selected,
        /// so its lock status ends up false.
        /// </summary>
        private void ChannelOff(ushort ch)
        {
            this.SetupDDSChannel(ch);
            Log(LogStatus.Info, string.Format("Waiting for set-up to complete on CH{0}....", ch));
            this.WaitForOperationComplete(ch, this.DDSChannelSetupTimeout);
            // The park frequency lies above the 20,000 MHz user limit. It is accepted only because
            // isInternal is true here.
            SetDDSFrequency(ch, DDSOffMinFreqHz, true);
            SetDDSPower(ch, DDSMinPowerDecibels);
            ApplyDDSChanges(ch, LoOscillator.NONE);
        }
        #endregion

        private TimeSpan MaximumActuationTime
        {
            get
            {
                return new TimeSpan(0,0,0,1,0);
            }
        }
        #endregion
        #endregion

        #region Construction and limits

        /// <summary>
        /// Raised when a temperature sensor exceeds the maximum operating temperature
        /// </summary>
        public event TemperatureAlert TemperatureOverLimit;

        /// <summary>
        /// Get the maximum operating temperature of the module
        /// </summary>
        public double MaximumOperatingTemperature
        {
            get
            {
                return 82.0;
            }
        }

        /// <summary>
        /// Currently applied attenuations
        /// </summary>
        private double[] _attenuations = new double[] { DDSMaxAttenuationDecibels, DDSMaxAttenuationDecibels };

        /// <summary>
        /// Lock for sessions external to this driver
        /// </summary>
        internal object ExternalSessionLock = new object();

        /// <summary>
        /// Create the channel A instance, which owns the connection and the monitoring thread
        /// </summary>
        /// <param name="parent">Parent system instance</param>
        /// <param name="boardId">Board identifier</param>
        /// <param name="logInstance">Logger instance for recording</param>
        /// <param name="timeout">Connection timeout</param>
        /// <param name="channelId">Channel identifier (must be 1)</param>
        /// <param name="pollfrequency">Polling interval for the monitor thread, 0 to disable</param>
        internal CIUDDSLoSource(CIUManagement parent, uint boardId, Logger logInstance, int timeout, ushort channelId, uint pollfrequency)
            : base(parent, boardId, logInstance, timeout, channelId, false)
        {
            // DetectedDDS must already have been set by Connect. If no DDS was found, no monitor
            // thread is created, and the flash methods then call Suspend and Resume on a null
            // thread.
            if (this.DetectedDDS)
            {
                if (DDSChannelA == Data.Channel)
                {
                    HWPollFrequency = pollfrequency;
                    _serviceThread = new Helpers.PeriodicServiceThread(this, string.Format("DDSService_Board{0}CH{1}", boardId, channelId), HWPollFrequency, DDSService);

                    // A poll frequency of 0 creates the thread but never starts it, so there are
                    // no temperature or lock-change events.
                    if (HWPollFrequency != 0)
                    {
                        Log(LogStatus.Info, $"Started DDS monitor thread (@ {_serviceThread.ServiceInterval} milliseconds)");
                        _serviceThread.Start();
                    }
                    else
                    {
                        Log(LogStatus.Warning, "**** DDS Service thread not used - there will be no temperature monitoring!");
                    }
                }
                else if (DDSChannelB == Data.Channel)
                {
                    throw new InvalidProgramException("Expect channel 2 to use other constructor");
                }
                else
                {
                    throw new ArgumentException("Invalid channel ID!");
                }
            }
        }

        /// <summary>
        /// Create the channel B instance, which shares the connection of the channel A instance
        /// </summary>
        /// <param name="parent">Parent system instance</param>
        /// <param name="boardId">Board identifier</param>
        /// <param name="logInstance">Logger instance for recording</param>
        /// <param name="timeout">Connection timeout</param>
        /// <param name="channelId">Channel identifier (must be 2)</param>
        /// <param name="parentLo">Channel A instance</param>
        internal CIUDDSLoSource(CIUManagement parent, uint boardId, Logger logInstance, int timeout, ushort channelId, CIUDDSLoSource parentLo)
            : base(parent, boardId, logInstance, timeout, channelId, false)
        {
            if (DDSChannelB == Data.Channel)
            {
                // Channel 2 reuses channel 1's client and copies its identity, so it needs channel
                // 1 fully connected first.
                this.LOCardInstance = parentLo.LOCardInstance;
                this.SupportedLO = new LoOscillator[] { LoOscillator.DDS };
                this.FrequencyReferenceDetected = parentLo.FrequencyReferenceDetected;
                this.HWRevision = parentLo.HWRevision;
                this.FPGARevision = parentLo.FPGARevision;
                this.CalibrationStatus = parentLo.CalibrationStatus;
                this.Serial = parentLo.Serial;
                this.PartNumber = parentLo.PartNumber;
                this.BoardRevision = parentLo.BoardRevision;
                this.SlugFPGAVersion = parentLo.SlugFPGAVersion;
                this.SlugHardwareID = parentLo.SlugHardwareID;

                // Forward the monitoring events of the channel A instance
                parentLo.ReferenceLockStateChanged += ParentLo_ReferenceLockStateChanged;
                parentLo.TemperatureOverLimit += ParentLo_TemperatureOverLimit;
            }
            else if (DDSChannelA == Data.Channel)
            {
                throw new InvalidProgramException("Expect channel 1 to use other constructor");
            }
            else
            {
                throw new ArgumentException("Invalid channel ID!");
            }
        }

        private void ParentLo_TemperatureOverLimit(object sender, ushort sensor, double temperature)
        {
            TemperatureOverLimit?.Invoke(this, sensor, temperature);
        }

        private void ParentLo_ReferenceLockStateChanged(object sender, bool locked)
        {
            FrequencyReferenceDetected = locked;
            ReferenceLockStateChanged?.Invoke(this, locked);
        }

        /// <summary>
        /// Get the frequency used to park a channel when it is off
        /// </summary>
        private static ulong DDSOffMinFreqHz
        {
            get
            {
                // 20,101 MHz lies just above DDSMaxFreqHz, so the park frequency can never be
                // mistaken for a user setting.
                return Helpers.MHzToHertz(20101);
            }
        }

        /// <summary>
        /// Get the minimum DDS frequency
        /// </summary>
        private static ulong DDSMinFreqHz
        {
            get
            {
                return Helpers.MHzToHertz(500);
            }
        }

        /// <summary>
        /// Get the maximum DDS frequency
        /// </summary>
        private static ulong DDSMaxFreqHz
        {
            get
            {
                return Helpers.MHzToHertz(20000);
            }
        }

        /// <summary>
        /// Get the minimum DDS power in dBm
        /// </summary>
        internal static double DDSMinPowerDecibels
        {
            get
            {
                return -20.0;
            }
        }

        /// <summary>
        /// Get the maximum DDS power in dBm
        /// </summary>
        internal static double DDSMaxPowerDecibels
        {
            get
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Get the minimum DDS attenuation in dB
        /// </summary>
        internal static double DDSMinAttenuationDecibels
        {
            get
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Get the maximum DDS attenuation in dB
        /// </summary>
        internal static double DDSMaxAttenuationDecibels
        {
            get
            {
                return 31.5;
            }
        }

        /// <summary>
        /// Get the minimum frequency for an LO
        /// </summary>
        /// <param name="oscillator">The oscillator for which to get the limit</param>
        /// <returns>Frequency in Hz</returns>
        public override ulong GetLOMinimumFrequencyHz(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.GetLOMinimumFrequencyHz({0})", oscillator);

            ulong ret;
            if (LoOscillator.DDS == oscillator)
            {
                ret = DDSMinFreqHz;
            }
            else
            {
                Log(LogStatus.Exception, "Invalid oscillator specified!");
                throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.GetLOMinimumFrequencyHz() : {0}", ret);

            return ret;
        }

        /// <summary>
        /// Get the maximum frequency for an LO
        /// </summary>
        /// <param name="oscillator">The oscillator for which to get the limit</param>
        /// <returns>Frequency in Hz</returns>
        public override ulong GetLOMaximumFrequencyHz(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.GetLOMaximumFrequencyHz({0})", oscillator);

            ulong ret;
            if (LoOscillator.DDS == oscillator)
            {
                ret = DDSMaxFreqHz;
            }
            else
            {
                Log(LogStatus.Exception, "Invalid oscillator specified!");
                throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.GetLOMaximumFrequencyHz() : {0}", ret);

            return ret;
        }

        /// <summary>
        /// Get the minimum frequency for an LO
        /// </summary>
        /// <param name="oscillator">The oscillator for which to get the limit</param>
        /// <returns>Frequency in MHz</returns>
        public override uint GetLOMinimumFrequencyMHz(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.GetLOMinimumFrequencyMHz({0})", oscillator);

            uint ret;
            // NONE returns 0 here, while the other limit getters throw for NONE.
            if (LoOscillator.NONE == oscillator)
            {
                ret = 0;
            }
            else if (LoOscillator.DDS == oscillator)
            {
                // Never report below 1 MHz
                if (DDSMinFreqHz < 1000000)
                {
                    ret = Helpers.HertzToMHz(1000000);
                }
                else
                {
                    ret = Helpers.HertzToMHz(DDSMinFreqHz);
                }
            }
            else
            {
                Log(LogStatus.Exception, "Invalid oscillator specified!");
                throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.GetLOMinimumFrequencyMHz() : {0}", ret);

            return ret;
        }

        /// <summary>
        /// Get the maximum frequency for an LO
        /// </summary>
        /// <param name="oscillator">The oscillator for which to get the limit</param>
        /// <returns>Frequency in MHz</returns>
        public override uint GetLOMaximumFrequencyMHz(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.GetLOMaximumFrequencyMHz({0})", oscillator);

            uint ret;
            if (LoOscillator.DDS == oscillator)
            {
                ret = Helpers.HertzToMHz(DDSMaxFreqHz);
            }
            else
            {
                Log(LogStatus.Exception, "Invalid oscillator specified!");
                throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.GetLOMaximumFrequencyMHz() : {0}", ret);

            return ret;
        }

        #endregion


        /// <summary>
        /// Configure the LO module to output a certain frequency
        /// </summary>
        /// <param name="oscillator">The oscillator to configure</param>
        /// <param name="loFrequencyHz">The frequency in Hz (ulong to allow large frequency range, 10GHz...).</param>
        /// <param name="power">Power in dBm</param>
        /// <param name="attenuator1">For old style register downconverter (F) - non-PLL LO module, this is used to program variable attenuation</param>
        /// <param name="attenuator2">For old style register downconverter (F) - non-PLL LO module, this is used to program variable attenuation</param>
        /// <exception cref="InvalidOperationException">Unit doesn't require reference</exception>
        /// <exception cref="NotSupportedException">Requested LO isn't supported on this module</exception>
        public void Configure(LoOscillator oscillator, ulong loFrequencyHz, double power = double.NaN, double attenuator1 = double.NaN, double attenuator2 = double.NaN)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.Configure({0}, {1}, {2}, {3},{4})", oscillator, loFrequencyHz, power, attenuator1, attenuator2);

            if (LoOscillator.DDS == oscillator)
            {
                // Check firmware version here
                if (MinimumSupportedDDSFirmwareVersion > FPGARevision)
                {
                    Log(LogStatus.Exception, "Require a minimum DDS LO firmware version of {0} - detected {1}", MinimumSupportedDDSFirmwareVersion, FPGARevision);
                    throw new CIUFWMismatchException("DDS LO firmware version error", new Version((int)MinimumSupportedDDSFirmwareVersion, 0), new Version((int)FPGARevision, 0));
                }


                // Make sure we have a valid reference frequency
                if (!this.FrequencyReferenceDetected)
                {
                    throw new InvalidOperationException("Cannot configure the DDS LO when no external frequency reference is detected!");
                }

                if (!SupportedLO.Contains(oscillator))
                {
                    Log(LogStatus.Exception, "Unknown/unsupported LO {0} cannot be configured", oscillator);
                    throw new NotSupportedException(string.Format("Unknown/unsupported LO {0} cannot be configured", oscillator));
                }

                // Check values for each option
                if (ulong.MaxValue == loFrequencyHz)
                {
                    // ulong.MaxValue as the frequency means the frequency is left as it is. A call
                    // that also gives no power and not both attenuations is rejected.
                    if (double.NaN.Equals(power))
                    {
                        if (double.NaN.Equals(attenuator1) || double.NaN.Equals(attenuator2))
                        {
                            Log(LogStatus.Exception, "Need to specify a frequency/power/attenuation!");
                            throw new ArgumentException("Need to specify a frequency/power/attenuation!");
                        }
                    }
                }

                // Attenuations must be given as a pair or not at all.
                if (!double.NaN.Equals(attenuator1))
                {
                    if (double.NaN.Equals(attenuator2))
                    {
                        Log(LogStatus.Exception, "Need to specify attenuation 1 && 2!");
                        throw new ArgumentException("Need to specify attenuation 1 && 2!");
                    }
                }

                if (double.NaN.Equals(attenuator1))
                {
                    if (!double.NaN.Equals(attenuator2))
                    {
                        Log(LogStatus.Exception, "Need to specify attenuation 1 && 2!");
                        throw new ArgumentException("Need to specify attenuation 1 && 2!");
                    }
                }

                // On a calibrated module attenuations are set by the module, so giving them is an
                // error.
                if (DDSCalibrationStatus.Calibrated == CalibrationStatus)
                {
                    if ((!double.NaN.Equals(attenuator1)) || (!double.NaN.Equals(attenuator2)))
                    {
                        Log(LogStatus.Exception, "Attenuations should not be used when the LO module is calibrated!");
                        throw new ArgumentException("Attenuations should not be used when the LO module is calibrated!");
                    }
                }

                try
                {
                    // The specified channel is considered to be the LO card, and the other channel is just a clone...
                    // Clear the lock state (untill we know better)
                    if (!Configured)
                    {
                        SetLockStatus(oscillator, false);
                    }
                    SelectedLO = oscillator;
                    Configured = true;

                    if (LoOscillator.DDS == oscillator)
                    {
                        // So - first query the current settings to see if changes are required...
                        if (ulong.MaxValue != loFrequencyHz)
                        {
                            bool changesRequired = false;
                            // get settings from generator
                            double pwr;
                            ulong currentFreqHz;
                            // Get the current frequency
                            CheckAppliedSettings(false, out currentFreqHz, out pwr);

                            if (currentFreqHz != loFrequencyHz)
                            {
                                changesRequired = true;
                                Log(LogStatus.Info, "Last applied frequency {0} Hz, compared to requested {1} Hz", currentFreqHz, loFrequencyHz);
                            }

                            if (changesRequired)
                            {
                                SetDDSFrequency((ushort)Data.Channel, loFrequencyHz, false);
                            }
                            else
                            {
                                Log(LogStatus.Info, "Frequency change not required.");
                                if (FrequencyHz != currentFreqHz)
                                {
                                    // Make sure we at least have this set...
                                    FrequencyHz = currentFreqHz;
                                }
                            }
                        }

                        // Can't really check here, as we would need to try and read the attenuator, which is in auto-config mode...
                        if (!double.NaN.Equals(power))
                        {
                            SetDDSPower((ushort)Data.Channel, power);
                        }

                        // And the attenuator strings
                        if ((!double.NaN.Equals(attenuator1)) && (!double.NaN.Equals(attenuator2)))
                        {
                            SetDDSAttenuation((ushort)Data.Channel, attenuator1, attenuator2);
                        }

                        // Apply the changes
                        var applyTimeStamp = DateTime.Now;
                        ApplyDDSChanges((ushort)Data.Channel, oscillator);

                        // Now confirm the given settings
                        if (DDSCalibrationStatus.Calibrated == CalibrationStatus)
                        {
                            ulong confirmFreq;
                            double confirmPower;
                            CheckAppliedSettings(true, out confirmFreq, out confirmPower);
                            Log(LogStatus.Info, "Requested settings according to BRAM: {0} Hz, {1} dBm", confirmFreq, confirmPower);
                        }
                        else
                        {
                            ulong confirmFreq;
                            double confirmPower, confirmAttenuator1, confirmAttenuator2;
                            CheckAppliedSettings(true, out confirmFreq, out confirmPower, out confirmAttenuator1, out confirmAttenuator2);
                            Log(LogStatus.Info, "Requested settings according to BRAM: {0} Hz, {1} dBm, Att1: {2}, Att2: {3}", confirmFreq, confirmPower, confirmAttenuator1, confirmAttenuator2);
                        }

                        bool areSettingsStillPending = true;
                        do
                        {
                            ulong confirmFreq;
                            double confirmPower, confirmAttenuator1, confirmAttenuator2;
                            CheckAppliedSettings(false, out confirmFreq, out confirmPower, out confirmAttenuator1, out confirmAttenuator2);
                            Log(LogStatus.Info, "Actual settings according to BRAM: {0} Hz, {1} dBm, Att1: {2}, Att2: {3}", confirmFreq, confirmPower, confirmAttenuator1, confirmAttenuator2);

                            // Cleared each pass and set again by any field that still differs from
                            // the request. Polls every 10 ms for up to one second. A timeout only
                            // logs a warning and does not throw.
                            areSettingsStillPending = false;
                            // Check applied state against request
                            if ((ulong.MaxValue != loFrequencyHz) && (confirmFreq != loFrequencyHz))
                            {
                                areSettingsStillPending = true;
                            }
                            // Power is compared only when the module is uncalibrated, because on a
                            // calibrated module the read-back power need not equal the request. It
                            // is compared with the whole dBm that SetDDSPower sent.
                            if ((!double.NaN.Equals(power)) && (DDSCalibrationStatus.Calibrated != CalibrationStatus) && (confirmPower != (int)power))
                            {
                                areSettingsStillPending = true;
                            }
                            if ((!double.NaN.Equals(attenuator1)) && (!double.NaN.Equals(attenuator2)))
                            {
                                if (confirmAttenuator1 != attenuator1)
                                {
                                    areSettingsStillPending = true;
                                }
                                if (confirmAttenuator2 != attenuator2)
                                {
                                    areSettingsStillPending = true;
                                }
                            }

                            if (areSettingsStillPending)
                            {
                                Log(LogStatus.Info, "Waiting for settings not applied after {0}.", DateTime.Now - applyTimeStamp);
                                Thread.Sleep(10);
                            }
                        }
                        while (areSettingsStillPending && (DateTime.Now - applyTimeStamp) < MaximumActuationTime);
                        if (areSettingsStillPending)
                        {
                            Log(LogStatus.Warning, "Timed out waiting for settings to be applied after {0}.", DateTime.Now - applyTimeStamp);
                        }
                        else
                        {
                            Log(LogStatus.Info, "Requested settings applied after {0} (confirmed in BRAM)", DateTime.Now - applyTimeStamp);
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Unknown oscillator type!");
                        throw new InvalidProgramException("Unknown oscillator type!");
                    }
                }
                catch (Exception e)
                {
                    Configured = false;
                    SelectedLO = LoOscillator.NONE;
                    FrequencyHz = ulong.MaxValue;
                    SetLockStatus(SelectedLO, false);
                    Log(LogStatus.Exception, "Failed to configure LO {0}", e);
                    throw;
                }
            }
            else if (LoOscillator.NONE == oscillator)
            {
                // Turning the LO off parks the hardware channel before the cached state is
                // cleared.
                this.ChannelOff((ushort)Data.Channel);

                Configured = false;
                SelectedLO = oscillator;
                FrequencyHz = ulong.MaxValue;
                SetLockStatus(oscillator, false);
            }
            else
            {
                this.Log(LogStatus.Exception, "Invalid value for oscillator type");
                throw new ArgumentException("Invalid value for oscillator type", nameof(oscillator));
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.Configure()");
        }

        private bool DDSLocked { get; set; }

        /// <summary>
        /// Perform calibration of the LO module
        /// </summary>
        /// <exception cref="NotSupportedException">This LO card doesn't support calibration</exception>
        public void Calibrate()
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.Calibrate()");

            if (this.SupportedLO.Contains(LoOscillator.DDS))
            {
                CIUVisaClient.ScpiErrorCodes err;

                if ((err = LOCardInstance.Query(":RUNCAL?")) != CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    this.Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", err);
                    throw new CIUException(string.Format("Failed to set the LO source frequency! {0}", err));
                }
            }
            else
            {
                Log(LogStatus.Exception, "LO does not support calibration");
                throw new NotSupportedException("LO does not support calibration");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.Calibrate()");
        }

        public ushort NumTemperatureSensors
        {
            get
            {
                return 8;
            }
        }

        /// <summary>
        /// Read a temperature sensor associated with the YIG
        /// </summary>
        /// <param name="sensor">Sensor number to read (0 to NumTemperatureSensors - 1)</param>
        public double ReadTemperature(ushort sensor)
        {
            double result = 0;
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.ReadTemperature({0})", sensor);

            if (sensor < NumTemperatureSensors)
            {
                CIUVisaClient.ScpiErrorCodes err;
                string temp;
                if ((err = LOCardInstance.Query(string.Format(":TEMP:RD? {0}", sensor), out temp)) != CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    this.Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", err);
                    throw new CIUException(string.Format("Failed to set the LO source frequency! {0}", err));
                }

                // The reply always writes its decimals with a point, whatever the host's culture.
                result = double.Parse(temp, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                throw new ArgumentOutOfRangeException("sensor", "Sensor ID is out of range!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.ReadTemperature() : {0}", result);

            return result;
        }

        /// <summary>
        /// Get the minimum power for an LO
        /// </summary>
        /// <param name="oscillator">The oscillator for which to get the minimum power</param>
        /// <returns>Power limit in dBm</returns>
        public double GetLOMinimumPowerDb(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.GetLOMinimumPowerDb({0})", oscillator);

            double ret;
            if (LoOscillator.DDS == oscillator)
            {
                ret = DDSMinPowerDecibels;
            }
            else
            {
                Log(LogStatus.Exception, "Invalid oscillator specified!");
                throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.GetLOMinimumPowerDb() : {0}", ret);

            return ret;
        }

        /// <summary>
        /// Get the maximum power for an LO
        /// </summary>
        /// <param name="oscillator">The oscillator for which to get the minimum power</param>
        /// <returns>Power limit in dBm</returns>
        public double GetLOMaximumPowerDb(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.GetLOMaximumPowerDb({0})", oscillator);
            double ret;
            if (LoOscillator.DDS == oscillator)
            {
                ret = DDSMaxPowerDecibels;
            }
            else
            {
                Log(LogStatus.Exception, "Invalid oscillator specified!");
                throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.GetLOMaximumPowerDb() : {0}", ret);

            return ret;
        }

        /// <summary>
        /// Get the minimum attenuation for an LO
        /// </summary>
        /// <param name="oscillator">The oscillator for which to get the attenuation limit</param>
        /// <returns>Attenuation limit in dB</returns>
        public double GetLOMinimumAttenuationDb(LoOscillator oscillator)
        {

            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.GetLOMinimumAttenuationDb({0})", oscillator);
            double ret;
            if (LoOscillator.DDS == oscillator)
            {
                ret = DDSMinAttenuationDecibels;
            }
            else
            {
                Log(LogStatus.Exception, "Invalid oscillator specified!");
                throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.GetLOMinimumAttenuationDb() : {0}", ret);

            return ret;
        }

        /// <summary>
        /// Get the maximum attenuation for an LO
        /// </summary>
        /// <param name="oscillator">The oscillator for which to get the attenuation limit</param>
        /// <returns>Attenuation limit in dB</returns>
        public double GetLOMaximumAttenuationDb(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.GetLOMaximumAttenuationDb({0})", oscillator);

            double ret;
            if (LoOscillator.DDS == oscillator)
            {
                ret = DDSMaxAttenuationDecibels;
            }
            else
            {
                Log(LogStatus.Exception, "Invalid oscillator specified!");
                throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.GetLOMaximumAttenuationDb() : {0}", ret);

            return ret;
        }

        /// <summary>
        /// Get a value indicating whether the module has detected its reference
        /// </summary>
        public bool FrequencyReferenceDetected { get; private set; }

        /// <summary>
        /// A thin wrapper function around the LOCKREAD command, which should
        /// probably move inside the hardware dependency of the carrier...
        /// When we really are monitoring the analog PLL values, this must be pushed inside ...
        /// </summary>
        private bool QueryLockState()
        {
            CIUVisaClient.ScpiErrorCodes err;
            bool ret = false;
            uint result;
            if ((err = LOCardInstance.Query(":LOCKREAD?", out result)) != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                this.Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", err);
                throw new CIUException(string.Format("Failed to set the LO source frequency! {0}", err));
            }
            // Only a reply of exactly 1 counts as locked; any other value is unlocked.
            if (result == 0x1) ret = true;
            return ret;
        }

        /// <summary>
        /// Get the power applied to the LO in dBm
        /// </summary>
        public double Power { get; private set; }

        /// <summary>
        /// Get the attenuation settings
        /// </summary>
        public double[] Attenuation
        {
            get
            {
                return _attenuations;
            }
        }

        /// <summary>
        /// Set the reference connector (only for DDS modules)
        /// </summary>
        /// <param name="mode">The mode to select</param>
        public void SetReferenceMode(DDSReferenceConnectorMode mode)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.SetReferenceMode({0})", mode);
            CIUVisaClient.ScpiErrorCodes err;
            // Reference connector bits: 100 MHz sets bit 1 (value 2), 4800 MHz sets bits 0 and 1
            // (value 3), 19200 MHz sets bit 0 (value 1).
            uint clockOutBits = 0;
            switch (mode)
            {
                case DDSReferenceConnectorMode.Reference100MHz:
                    clockOutBits.ApplyBitValue(1, true);
                    break;
                case DDSReferenceConnectorMode.Reference4800MHz:
                    clockOutBits.ApplyBitValue(0, true);
                    clockOutBits.ApplyBitValue(1, true);
                    break;
                case DDSReferenceConnectorMode.Reference19200MHz:
                    clockOutBits.ApplyBitValue(0, true);
                    break;
                default:
                    throw new ArgumentException("Unknown reference mode");
            }

            if ((err = LOCardInstance.Query(string.Format(":CLOCKOUT:WR? {0}", clockOutBits))) != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                this.Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", err);
                throw new CIUException(string.Format("Failed to set the LO source frequency! {0}", err));
            }

            // The mode is recorded only after the card accepted it.
            ReferenceConnectorMode = mode;
            Log(LogStatus.ApiExit, "ICIUDDSLOCard.SetReferenceMode({0})", mode);
        }

        public DDSReferenceConnectorMode ReferenceConnectorMode { get; private set; }

        /// <summary>
        /// Query the memory on a DDS module
        /// </summary>
        /// <param name="address">The address to query (lower 16-bits ignored)</param>
        /// <returns>Value at the target address</returns>
        private uint QueryDDSMemory(uint address)
        {
            CIUVisaClient.ScpiErrorCodes err;

            uint result;
            if ((err = LOCardInstance.Query(string.Format(":READ? {0}", address), out result)) != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                Log(LogStatus.Exception, "Failed to query DDS memory, location {1:X}! {0}", err, address);
                throw new CIUException(string.Format("Failed to query DDS memory, location {1:X}! {0}", err, address));
            }

            return result;
        }

        /// <summary>
        ///  Update the memory location on a DDS module
        /// </summary>
        /// <param name="address">The initial write address (lower 8-bits ignored)</param>
        /// <param name="value">Value to write to memory loation</param>
        private void UpdateDDSMemory(uint address, uint value)
        {
            CIUVisaClient.ScpiErrorCodes err;
            if ((err = LOCardInstance.Query(string.Format(":WRITE? {0}, {1}", address, value))) != CIUVisaClient.ScpiErrorCodes.NoError)
            {
                Log(LogStatus.Exception, "Failed to update DDS memory, location {1:X}! {0}", err, address);
                throw new CIUException(string.Format("Failed to update DDS memory, location {1:X}! {0}", err, address));
            }
        }

        #region DDS memory map stuff


        /// <summary>
        /// Get address for the Wyvern command status register
        /// </summary>
        private uint WyvernLastCommandStatusRegister
        {
            get
            {
                return 0x001000;
            }
        }

        /// <summary>
        /// Get address for the Wyvern command status register
        /// </summary>
        private uint WyvernLastCommandSpecificErrorRegister
        {
            get
            {
                return 0x001004;
            }
        }

        /// <summary>
        /// Get address for the Slug FPGA ID
        /// </summary>
        private uint SlugHardwareIDRegister
        {
            get
            {
                return 0x001050;
            }
        }

        private uint SupportEnhancedFlashFunctionsCMD
        {
            get
            {
                return 0x001058;
            }
        }

        /// <summary>
        /// Get address for the Slug FPGA Revision
        /// </summary>
        private uint SlugFPGARevisionRegister
        {
            get
            {
                return 0x001054;
            }
        }

        /// <summary>
        /// Get BRAM read/write range
        /// </summary>
        private uint MicroblazeBRAMRange
        {
            get
            {
                // 0x10000 bytes, which is the exclusive upper bound used by the BRAM range checks.
                return 0xFFFF + 1;
            }
        }

        private uint MicroblazeBRAMBaseAddressChannelA
        {
            get { return 0x00200000; }
        }

        private uint MicroblazeBRAMBaseAddressChannelB
        {
            get { return 0x00400000; }
        }

        /// <summary>
        /// Get the base address for the Microblaze controlled periheral
        /// </summary>
        private uint MicroblazeBRAMBaseAddress
        {
            get
            {
                // Each channel has its own BRAM window: 0x200000 for channel 1 and 0x400000 for
                // channel 2. Any other channel id throws.
                if (this.Data.Channel == DDSChannelA)
                {
                    return MicroblazeBRAMBaseAddressChannelA;
                }
                else if (this.Data.Channel == DDSChannelB)
                {
                    return MicroblazeBRAMBaseAddressChannelB;
                }
                else
                {
                    throw new InvalidProgramException("Invalid channel ID!");
                }
            }
        }

        /// <summary>
        /// Get address offset for the Wyvern
        /// </summary>
        private uint WyvernOffsetAddress
        {
            get
            {
                return 0x028000;
            }
        }



        /// <summary>
        /// Get the base address for the Wyvern controlled peripheral
        /// </summary>
        private uint WyvernBaseAddress
        {
            get
            {
                return MicroblazeBRAMBaseAddress + WyvernOffsetAddress;
            }
        }

        /// <summary>
        /// Get the address for the Carrier Mailbox register
        /// </summary>
        private uint WyvernMailbox
        {
            get
            {
                // The mailbox lies at base + 0x10000, exactly at the end of the BRAM window, so
                // WriteCarrierBRAM would reject this address.
                return MicroblazeBRAMBaseAddress + 0x010000;
            }
        }

        /// <summary>
        /// Get address for the power control
        /// </summary>
        private uint WyvernDemodConfigRegister
        {
            get
            {
                return this.WyvernBaseAddress + 0x41A;
            }
        }

        /// <summary>
        /// Scaling for power?
        /// </summary>
        private uint WyvernScaleRegister
        {
            get
            {
                return WyvernBaseAddress + 0x3A5;
            }
        }

        /// <summary>
        /// Get the address of the DDR interpolator configuration register
        /// </summary>
        private uint WyvernDDRInterpolatorConfigRegister
        {
            get
            {
                return WyvernBaseAddress + 0x406;
            }
        }

        /// <summary>
        /// Bit control to perform phase noise permuting
        /// </summary>
        private byte WyvernPhaseDemodConfigNoisePermutingBit
        {
            get
            {
                return 0x00;
            }
        }

        /// <summary>
        /// Offset from the BRAM base address to ...
        /// </summary>
        private uint WyvernLowerFreqOffset
        {
            get { return 0x0000; }
        }

        /// <summary>
        /// Offset from the BRAM base address to ...
        /// </summary>
        private uint WyvernUpperFreqOffset
        {
            get { return 0x0004; }
        }

        /// <summary>
        /// Offset from the BRAM base address to ...
        /// </summary>
        private uint WyvernPowerOffset
        {
            get { return 0x0008; }
        }

        /// <summary>
        /// Offset from the BRAM base address to ...
        /// </summary>
        private uint WyvernAttOffset
        {
            get { return 0x000C; }
        }

        #endregion DDS memory map stuff
        #region DDS diagnostics

        /// <summary>
        /// Get the calibration status of the module
        /// </summary>
        public DDSCalibrationStatus CalibrationStatus { get; private set; }

        /// <summary>
        /// Get the offset for digital general status reg. 0
        /// </summary>
        private uint DigitalGeneralStatus0 => 0x00001C;

        /// <summary>
        /// Get the digital general status 0 register
        /// </summary>
        public uint QueryDigitalGeneralStatus0(ushort ch)
        {
            switch (ch)
            {
                case DDSChannelA:
                    return QueryDDSMemory(MicroblazeBRAMBaseAddressChannelA + this.WyvernOffsetAddress + DigitalGeneralStatus0);
                case DDSChannelB:
                    return QueryDDSMemory(MicroblazeBRAMBaseAddressChannelB + this.WyvernOffsetAddress + DigitalGeneralStatus0);
                default:
                    throw new InvalidProgramException("Invalid channel ID!");
            }
        }

        /// <summary>
        /// Get the digital general status 0 register
        /// </summary>
        public uint QueryDigitalGeneralStatus0()
        {
            return QueryDigitalGeneralStatus0((ushort)Data.Channel);
        }

        /// <summary>
        /// Clear the digital general status 0 register
        /// </summary>
        public void ClearDigitalGeneralStatus0(ushort ch)
        {
            switch (ch)
            {
                case DDSChannelA:

                    // Writing all ones clears the status register, presumably write-one-to-clear;
                    // the read-back in WaitForOperationComplete then starts fresh.
                    UpdateDDSMemory(MicroblazeBRAMBaseAddressChannelA + WyvernOffsetAddress + DigitalGeneralStatus0, uint.MaxValue);
                    break;
                case DDSChannelB:
                    UpdateDDSMemory(MicroblazeBRAMBaseAddressChannelB + WyvernOffsetAddress + DigitalGeneralStatus0, uint.MaxValue);
                    break;
                default:
                    throw new InvalidProgramException("Invalid channel ID!");
            }
        }

        /// <summary>
        /// Clear the digital general status 0 register
        /// </summary>
        public void ClearDigitalGeneralStatus0()
        {
            ClearDigitalGeneralStatus0((ushort)Data.Channel);
        }
        /// <summary>
        /// Enable or disable phase noise permuting on the DDS
        /// </summary>
        /// <param name="enable">True to enable phase noise permutting</param>
        public void UpdatePhaseNoisePermuting(bool enable)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.UpdatePhaseNoisePermuting({0})", enable);

            // Read-modify-write, so only bit 0 of the demod config register changes.
            uint configReg = QueryDDSMemory(WyvernDemodConfigRegister);
            configReg.ApplyBitValue(WyvernPhaseDemodConfigNoisePermutingBit, enable);
            UpdateDDSMemory(WyvernDemodConfigRegister, configReg);

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.UpdatePhaseNoisePermuting()");

        }

        /// <summary>
        /// Query the status of phase noise permutting
        /// </summary>
        public bool QueryPhaseNoicePermutingStatus()
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.QueryPhaseNoicePermutingStatus()");

            bool enabled;

            uint configReg = QueryDDSMemory(WyvernDemodConfigRegister);
            enabled = configReg.IsBitSet(WyvernPhaseDemodConfigNoisePermutingBit);

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.QueryPhaseNoicePermutingStatus({0})", enabled);

            return enabled;
        }

        /// <summary>
        /// Update the scaling register that appears to have something to do with power interpolation
        /// </summary>
        /// <param name="scale">Value to write (really don't know what this is)</param>
        public void UpdateScaleRegister(uint scale)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.UpdateScaleRegister({0})", scale);

            UpdateDDSMemory(WyvernScaleRegister, scale);

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.UpdateScaleRegister()");
        }

        /// <summary>
        /// Dump registers for diagnostics
        /// </summary>
        internal string DumpRegisters()
        {
            string ret = string.Empty;
            Dictionary<string, uint> regs = new Dictionary<string, uint>
                                {
                                    {"DDR Interpolator Configuration", WyvernDDRInterpolatorConfigRegister},
                                    {"Demodulation Configuration", WyvernDemodConfigRegister},
                                    {"Scale", WyvernScaleRegister}
                                };
            foreach (var kvp in regs)
            {
                uint val = QueryDDSMemory(kvp.Value);
                ret += string.Format("\tRegister {0} ({1:X4}): {2:X4}\n", kvp.Key, kvp.Value, val);
            }

            ulong frequencyHz;
            double att1, att2, pwr;
            CheckAppliedSettings(false, out frequencyHz, out pwr, out att1, out att2);
            ret += string.Format("\tLast applied settings - Frequency {0} Hz, Power {1} dBm, Att1: {2} dB, Att2 {3} dB\n",
                frequencyHz, pwr, att1, att2);


            Log(LogStatus.Info, ret);
            return ret;
        }

        #endregion
        /// <summary>
        /// Cleanup what we need to here
        /// (Should be called externally from the Card Base Class)
        /// </summary>
        public void Dispose()
        {
            // Only 'control' from channel 1 - which is in effect the master, which controls the actual instrument resource
            if (Data.Channel == DDSChannelA)
            {
                if (this._serviceThread != null)
                {
                    this._serviceThread.Terminate(5000);
                    this._serviceThread.Dispose();
                    this._serviceThread = null;
                }

                base.Dispose();
            }
        }

        #region FIELD UPGRADE TANK

        private uint DDSCarrierFirmwareLoadAddress
        {
            get { return 0x400000; }
        }

        private uint DDSSlugFirmwareLoadAddress
        {
            get { return 0x000000; }
        }
        private uint DDSSlugCalibrationLoadAddress
        {
            get { return 0x700000; }
        }

        private uint DDSSlugCalibrationXMLLoadAddress
        {
            get { return 0x600000; }
        }

        private uint DDSSlugCalibrationBinaryLoadAddress
        {
            get { return 0x700000; }
        }

        // For the LO module, these terms refer to the SLUG FPGA, which also contains the cal data	
        private enum FlashUsage
        {
            FieldFlash,
            CalData,
            CalDataXml,
            CalDataBin,
        }

        /// <summary>
        /// The LO FPGA (SLUG) is configured with a decoder on the uppermost nine bits...
        /// </summary>
        private uint GetFlashLoadAddress(DDSFirmwareUpdate board, FlashUsage usage)
        {
            uint ret;
            // Slug firmware loads at 0, carrier firmware at 0x400000, XML calibration at 0x600000
            // and binary calibration at 0x700000. Any pairing not listed throws.
            switch (board)
            {
                case DDSFirmwareUpdate.Slug:
                    switch (usage)
                    {
                        case FlashUsage.FieldFlash:
                            ret = DDSSlugFirmwareLoadAddress;
                            break;
                        case FlashUsage.CalData:
                            ret = DDSSlugCalibrationLoadAddress;
                            break;
                        case FlashUsage.CalDataXml:
                            ret = DDSSlugCalibrationXMLLoadAddress;
                            break;
                        case FlashUsage.CalDataBin:
                            ret = DDSSlugCalibrationBinaryLoadAddress;
                            break;
                        default:
                            Log(LogStatus.Exception, string.Format("Invalid usage {0} for update to {1} - use not supported", usage, board));
                            throw new ArgumentException(string.Format("Invalid usage {0} for update to {1} - use not supported", usage, board));
                    }
                    break;
                case DDSFirmwareUpdate.Carrier:
                    switch (usage)
                    {
                        case FlashUsage.FieldFlash:
                            ret = DDSCarrierFirmwareLoadAddress;
                            break;
                        default:
                            Log(LogStatus.Exception, string.Format("Invalid usage {0} for update to {1} - use not supported", usage, board));
                            throw new ArgumentException(string.Format("Invalid usage {0} for update to {1} - use not supported", usage, board));
                    }
                    break;
                default:
                    Log(LogStatus.Exception, string.Format("Invalid board for update {0} - no address known", board));
                    throw new ArgumentException(string.Format("Invalid board for update {0} - no address known", board));
            }

            Log(LogStatus.Info, "Flash load address for {0}, usage {2} is {1:X4}", board, ret, usage);
            return ret;
        }

        /// <summary>
        /// Validate that the selected update file matches what we expect to see
        /// for a certain 'board'
        /// </summary>
        private void CheckFlashFile(DDSFirmwareUpdate board, XilinxBitFormat file)
        {
            switch (board)
            {
                case DDSFirmwareUpdate.Slug:
                    // The bitstream header must name the expected design, so a carrier image
                    // cannot be written to the slug and the reverse.
                    if (!file.FileDetails.Contains("DualWyvern"))
                    {
                        Log(LogStatus.Exception, "Provided .BIT file has unexpected header {0} for {1}", file.FileDetails, board);
                        throw new ArgumentException(string.Format("Provided .BIT file has unexpected header {0} for {1} update", file.FileDetails, board));
                    }
                    break;
                case DDSFirmwareUpdate.Carrier:
                    if (!file.FileDetails.Contains("Lo_Carrier"))
                    {
                        Log(LogStatus.Exception, "Provided .BIT file has unexpected header {0} for {1}", file.FileDetails, board);
                        throw new ArgumentException(string.Format("Provided .BIT file has unexpected header {0} for {1} update", file.FileDetails, board));
                    }
                    break;
                default:
                    Log(LogStatus.Exception, string.Format("Invalid board for update {0} - no address known", board));
                    throw new ArgumentException(string.Format("Invalid board for update {0} - no address known", board));
            }
        }

        /// <summary>
        /// Replace firmware at the specified load address (SLUG=0, Carrier=0x400000)
        /// </summary>
        /// <param name="imageFile">Image to load (Xilinx .BIT format)</param>
        /// <param name="board">Board to update</param>
        public void UpdateFirmware(string imageFile, DDSFirmwareUpdate board)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.UpdateFirmware({0}, {1})", imageFile, board);

            // Flash operations run only from channel 1, which owns the monitor thread and the
            // shared connection.
            if (Data.Channel != DDSChannelA)
            {
                Log(LogStatus.Exception, "Firmware update only supported on CHA!");
                throw new CIUException("Firmware update only supported on CHA!");
            }

            try
            {
                FlashFa flashDevice;
                switch (board)
                {
                    case DDSFirmwareUpdate.Slug:
                        flashDevice = new LoXFlashSlug(this, (int)MicroblazeBRAMBaseAddress);
                        break;
                    case DDSFirmwareUpdate.Carrier:
                        flashDevice = new LoXFlashPrimary(this, (int)MicroblazeBRAMBaseAddress);
                        break;
                    default:
                        Log(LogStatus.Exception, "Unknown board type for firmware update {0}", board);
                        throw new ArgumentException("Unknown board for firmware update!");
                }

                flashDevice.FlashTrace += FlashDevice_FlashTrace;
                flashDevice.FlashProgress += FlashDevice_FlashProgress;
                flashDevice.Init();

                // flashDevice is always assigned by this point, so the else branch is not reached.
                if (flashDevice != null)
                {
                    var file = new XilinxBitFormat(imageFile);
                    byte[] validationBuffer;
                    var start = DateTime.Now;
                    // The length before padding is kept so verification can treat bytes beyond the
                    // real image separately from the file content.
                    var dataLengthBeforeAlignmentPadding = (uint)file.Data.Length;

                    CheckFlashFile(board, file);

                    // Align to erase block (erase is mandatory before flash programming)
                    file.AlignDataArray(flashDevice.EraseBlockSize);
                    validationBuffer = new byte[file.Data.Length];

                    Log(LogStatus.Info, "About to update DDS firmware with image {0} ({1}, {2}, {3})", imageFile, file.BuildDate, file.FileDetails, file.Part);

                    // :heavy_sigh: - DDS driver does periodic reads (in some cases at 2hz...), which confuses the microblaze that is doing the flash burn...
                    _serviceThread.Suspend(2000, "Firmware Update");

                    // Erase must precede write. Both use the same address and padded length, so
                    // exactly the written range is erased.
                    flashDevice.BlockErase(GetFlashLoadAddress(board, FlashUsage.FieldFlash), (uint)file.Data.Length);
                    flashDevice.BlockWrite(GetFlashLoadAddress(board, FlashUsage.FieldFlash), file.Data, 0, (uint)file.Data.Length);

                    // Verify in a separate read, don't use verify write as verification may not be comprehensive
                    Log(LogStatus.Info, "Firmware download completed in {0}.  Verifying....", DateTime.Now - start);
                    flashDevice.BlockReadWithVerify(GetFlashLoadAddress(board, FlashUsage.FieldFlash),
                                                    validationBuffer, 0,
                                                    (uint)file.Data.Length, file.Data, dataLengthBeforeAlignmentPadding);

                    // :heavy_sigh: - DDS driver was suspended...
                    _serviceThread.Resume();
                    Log(LogStatus.Info, "Firmware update completed in {0}", DateTime.Now - start);
                }
                else
                {
                    Log(LogStatus.Exception, "Flash device not available");
                    throw new CIUException("Flash device not available");
                }
            }
            catch (Exception e)
            {
                // :heavy_sigh: - DDS driver was suspended...
                _serviceThread.Resume();
                Log(LogStatus.Exception, "UpdateFirmware", new object[] { e });
                throw;
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.UpdateFirmware()");
        }

        /// <summary>
        /// Validate firmware at the specified load address (SLUG=0, Carrier=0x400000)
        /// </summary>
        /// <param name="imageFile">Image to compare against (Xilinx .BIT format)</param>
        /// <param name="board">Board to validate</param>
        public void ValidateFirmware(string imageFile, DDSFirmwareUpdate board)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.ValidateFirmware({0}, {1})", imageFile, board);

            if (Data.Channel != DDSChannelA)
            {
                Log(LogStatus.Exception, "Firmware validate only supported on CHA!");
                throw new CIUException("Firmware validate only supported on CHA!");
            }

            try
            {
                FlashFa flashDevice;
                switch (board)
                {
                    case DDSFirmwareUpdate.Slug:
                        flashDevice = new LoXFlashSlug(this, (int)MicroblazeBRAMBaseAddress);
                        break;
                    case DDSFirmwareUpdate.Carrier:
                        flashDevice = new LoXFlashPrimary(this, (int)MicroblazeBRAMBaseAddress);
                        break;
                    default:
                        Log(LogStatus.Exception, "Unknown board type for firmware update {0}", board);
                        throw new ArgumentException("Unknown board for firmware update!");
                }

                flashDevice.FlashTrace += FlashDevice_FlashTrace;
                flashDevice.FlashProgress += FlashDevice_FlashProgress;
                flashDevice.Init();

                if (flashDevice != null)
                {
                    var file = new XilinxBitFormat(imageFile);
                    byte[] validationBuffer;
                    var start = DateTime.Now;
                    var dataLengthBeforeAlignmentPadding = (uint)file.Data.Length;

                    CheckFlashFile(board, file);

                    // Align to erase block (erase is mandatory before flash programming)
                    file.AlignDataArray(flashDevice.EraseBlockSize);
                    validationBuffer = new byte[file.Data.Length];

                    Log(LogStatus.Info, "About to validate DDS firmware with image {0} ({1}, {2}, {3})", imageFile, file.BuildDate, file.FileDetails, file.Part);

                    // :heavy_sigh: - DDS driver does periodic reads (in some cases at 2hz...), which confuses the microblaze that is doing the flash burn...
                    _serviceThread.Suspend(2000, "Firmware ValidateFirmware");


                    // Verify in a separate read, don't use verify write as verification may not be comprehensive
                    flashDevice.BlockReadWithVerify(GetFlashLoadAddress(board, FlashUsage.FieldFlash),
                                                    validationBuffer, 0,
                                                    (uint)file.Data.Length, file.Data, dataLengthBeforeAlignmentPadding);

                    // :heavy_sigh: - DDS driver was suspended...
                    _serviceThread.Resume();
                    Log(LogStatus.Info, "Firmware validate completed in {0}", DateTime.Now - start);
                }
                else
                {
                    Log(LogStatus.Exception, "Flash device not available");
                    throw new CIUException("Flash device not available");
                }
            }
            catch (Exception e)
            {
                // :heavy_sigh: - DDS driver was suspended...
                _serviceThread.Resume();
                Log(LogStatus.Exception, "ValidateFirmware", new object[] { e });
                throw;
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.ValidateFirmware()");
        }

        private void FlashDevice_FlashTrace(System.Diagnostics.TraceEventType status, string info)
        {
            Log(LogStatus.Info, "Flash trace: {0} - {1}", status, info);
        }

        private void FlashDevice_FlashProgress(object sender, double percentage, string info)
        {
            Log(LogStatus.Info, string.Format("Flash progress: {0:F1}% - {1}", percentage, info));
        }

        /// <summary>
        /// Replace the calibration data associated with the device
        /// </summary>
        /// <param name="file">File (contents) to write to flash</param>
        public void UpdateCalibrationData(string file)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.UpdateCalibrationData({0})", file);

            if (Data.Channel != DDSChannelA)
            {
                Log(LogStatus.Exception, "Calibration update only supported on CHA!");
                throw new CIUException("Calibration update only supported on CHA!");
            }
            try
            {
                FlashFa flashDevice = new LoXFlashSlug(this, (int)MicroblazeBRAMBaseAddress);
                flashDevice.FlashTrace += FlashDevice_FlashTrace;
                flashDevice.FlashProgress += FlashDevice_FlashProgress;
                flashDevice.Init();

                if (flashDevice != null)
                {
                    byte[] data;
                    byte[] validationBuffer;
                    var start = DateTime.Now;
                    using (var reader = new BinaryReader(File.OpenRead(file)))
                    {
                        data = reader.ReadBytes((int)reader.BaseStream.Length);
                    }

                    // Align to erase block (erase is mandatory before flash programming)
                    data = XilinxBitFormat.AlignDataArray(data, flashDevice.EraseBlockSize, true);
                    validationBuffer = new byte[data.Length];

                    Log(LogStatus.Info, "About to update DDS calibration with image {0}", file);

                    // :heavy_sigh: - DDS driver does periodic reads (in some cases at 2hz...), which confuses the microblaze that is doing the flash burn...
                    _serviceThread.Suspend(2000, "Calibration Update");

                    // Calibration is written to the region at 0x700000, which is also the binary
                    // calibration region read by FetchCalibrationData.
                    flashDevice.BlockErase(GetFlashLoadAddress(DDSFirmwareUpdate.Slug, FlashUsage.CalData), (uint)data.Length);
                    flashDevice.BlockWrite(GetFlashLoadAddress(DDSFirmwareUpdate.Slug, FlashUsage.CalData), data, 0, (uint)data.Length);

                    // Verify in a separate read, don't use verify write as verification may not be comprehensive
                    Log(LogStatus.Info, "Calibration download completed in {0}.  Verifying....", DateTime.Now - start);
                    flashDevice.BlockReadWithVerify(GetFlashLoadAddress(DDSFirmwareUpdate.Slug, FlashUsage.CalData), validationBuffer, 0,
                                     (uint)data.Length, data, (uint)data.Length);

                    // :heavy_sigh: - DDS driver was suspended...
                    _serviceThread.Resume();
                    Log(LogStatus.Info, "Calibration update completed in {0}", DateTime.Now - start);
                }
                else
                {
                    Log(LogStatus.Exception, "Flash device not available");
                    throw new CIUException("Flash device not available");
                }
            }
            catch (Exception e)
            {
                // :heavy_sigh: - DDS driver was suspended...
                _serviceThread.Resume();
                Log(LogStatus.Exception, "UpdateCalibrationData", new object[] { e });
                throw;
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.UpdateCalibrationData()");
        }


        /// <summary>
        /// Validate the calibration data associated with the device
        /// </summary>
        /// <param name="file">File (contents) to compare with flash</param>
        public void ValidateCalibrationData(string file)
        {
            Log(LogStatus.ApiEnter, "ICIUDDSLOCard.ValidateCalibrationData({0})", file);

            if (Data.Channel != DDSChannelA)
            {
                Log(LogStatus.Exception, "Calibration validate only supported on CHA!");
                throw new CIUException("Calibration validate only supported on CHA!");
            }
            try
            {
                FlashFa flashDevice = new LoXFlashSlug(this, (int)MicroblazeBRAMBaseAddress);
                flashDevice.FlashTrace += FlashDevice_FlashTrace;
                flashDevice.FlashProgress += FlashDevice_FlashProgress;
                flashDevice.Init();

                if (flashDevice != null)
                {
                    byte[] data;
                    byte[] validationBuffer;
                    var start = DateTime.Now;
                    
                    using (var reader = new BinaryReader(File.OpenRead(file)))
                    {
                        data = reader.ReadBytes((int)reader.BaseStream.Length);
                    }

                    // Align to erase block (erase is mandatory before flash programming)
                    data = XilinxBitFormat.AlignDataArray(data, flashDevice.EraseBlockSize, true);
                    validationBuffer = new byte[data.Length];

                    Log(LogStatus.Info, "About to validate DDS firmware with image {0}", file);

                    // :heavy_sigh: - DDS driver does periodic reads (in some cases at 2hz...), which confuses the microblaze that is doing the flash burn...
                    _serviceThread.Suspend(2000, "Firmware ValidateFirmware");

                    // Verify in a separate read, don't use verify write as verification may not be comprehensive
                    flashDevice.BlockRead(GetFlashLoadAddress(DDSFirmwareUpdate.Slug, FlashUsage.CalData), validationBuffer, 0, (uint)data.Length);

                    bool compareFail = false;
                    // Every differing byte is logged before failing, so the log shows the extent
                    // of a mismatch.
                    for (int ii = 0; ii < data.Length; ii++)
                    {
                        if (data[ii] != validationBuffer[ii])
                        {
                            compareFail = true;
                            Log(LogStatus.Error, "VerifyRead Error at index: {0}.  0x{1:X} != 0x{2:X}.", ii, data[ii], validationBuffer[ii]);
                        }
                    }

                    if (compareFail)
                    {
                        // Throwing here skips the resume below, so the catch block resumes the
                        // monitor.
                        throw new FlashException("One or more verification errors reading flash data!");
                    }

                    // :heavy_sigh: - DDS driver was suspended...
                    _serviceThread.Resume();
                    Log(LogStatus.Info, "Calibration validate completed in {0}", DateTime.Now - start);
                }
                else
                {
                    Log(LogStatus.Exception, "Flash device not available");
                    throw new CIUException("Flash device not available");
                }
            }
            catch (Exception e)
            {
                // :heavy_sigh: - DDS driver was suspended...
                _serviceThread.Resume();
                Log(LogStatus.Exception, "ValidateCalibrationData", new object[] { e });
                throw;
            }

            Log(LogStatus.ApiExit, "ICIUDDSLOCard.ValidateCalibrationData()");
        }

        /// <summary>
        /// Read the calibration headers (and optionally content) from the module flash
        /// </summary>
        /// <param name="justStatus">If true, only the status is determined and no content is read</param>
        /// <param name="xml">XML calibration content, or null if not read</param>
        /// <param name="bin">Binary calibration content, or null if not read</param>
        /// <param name="xmlStatus">Status of the XML calibration data</param>
        /// <param name="binaryStatus">Status of the binary calibration data</param>
        private void FetchCalibrationData(bool justStatus, out byte[] xml, out byte[] bin, out DDSCalibrationStatus xmlStatus, out DDSCalibrationStatus binaryStatus)
        {
            xmlStatus = DDSCalibrationStatus.Unknown;
            binaryStatus = DDSCalibrationStatus.Unknown;

            try
            {
                FlashFa flashDevice = new LoXFlashSlug(this, (int)MicroblazeBRAMBaseAddress);
                flashDevice.FlashTrace += FlashDevice_FlashTrace;
                flashDevice.FlashProgress += FlashDevice_FlashProgress;
                flashDevice.Init();
                // Byte swapping is turned off so the header integers are read in the order they
                // were stored.
                flashDevice.swapBytes = false;

                if (flashDevice != null)
                {
                    // Each region starts with a page holding the status marker and the content length
                    byte[] header = new byte[(int)flashDevice.PageSize];

                    // Stop the monitor from interfering with the flash reads
                    _serviceThread?.Suspend(2000, "Calibration read");

                    // XML region
                    uint regionAddress = GetFlashLoadAddress(DDSFirmwareUpdate.Slug, FlashUsage.CalDataXml);
                    Log(LogStatus.Info, "Reading XML header");
                    flashDevice.BlockRead(regionAddress, header, 0, (uint)header.Length);

                    // Each calibration region starts with a header page. It holds a 32-bit status
                    // at byte 0 (0 not calibrated, 1 calibrated) and a 32-bit content length at
                    // byte 4, in the machine's byte order.
                    uint contentLength = BitConverter.ToUInt32(header, 4);
                    // Rounds the length up to whole flash pages. With 256-byte pages, a length of
                    // 1000 becomes 1024, and an exact multiple is unchanged.
                    if (contentLength % flashDevice.PageSize != 0)
                    {
                        // Round up to whole pages
                        contentLength += flashDevice.PageSize - contentLength % flashDevice.PageSize;
                    }

                    switch (BitConverter.ToInt32(header, 0))
                    {
                        case 0:
                            xmlStatus = DDSCalibrationStatus.NotCalibrated;
                            break;
                        case 1:
                            xmlStatus = DDSCalibrationStatus.Calibrated;
                            break;
                        default:
                            xmlStatus = DDSCalibrationStatus.Unknown;
                            break;
                    }

                    if (justStatus)
                    {
                        xml = null;
                    }
                    else
                    {
                        var readStart = DateTime.Now;
                        Log(LogStatus.Info, string.Format("XML content is {0} bytes", contentLength));
                        xml = new byte[(int)contentLength];
                        // The content read starts at the region address, so the returned buffer
                        // begins with the header page.
                        flashDevice.BlockRead(regionAddress, xml, 0, contentLength);
                        Log(LogStatus.Info, string.Format("Read {0} bytes of XML content ({1}).", contentLength, DateTime.Now - readStart));
                    }

                    // Binary region
                    Log(LogStatus.Info, "Reading binary header");
                    regionAddress = GetFlashLoadAddress(DDSFirmwareUpdate.Slug, FlashUsage.CalDataBin);
                    flashDevice.BlockRead(regionAddress, header, 0, (uint)header.Length);

                    contentLength = BitConverter.ToUInt32(header, 4);
                    if (contentLength % flashDevice.PageSize != 0)
                    {
                        // Round up to whole pages
                        contentLength += flashDevice.PageSize - contentLength % flashDevice.PageSize;
                    }

                    switch (BitConverter.ToInt32(header, 0))
                    {
                        case 0:
                            binaryStatus = DDSCalibrationStatus.NotCalibrated;
                            break;
                        case 1:
                            binaryStatus = DDSCalibrationStatus.Calibrated;
                            break;
                        default:
                            binaryStatus = DDSCalibrationStatus.Unknown;
                            break;
                    }

                    if (justStatus)
                    {
                        bin = null;
                    }
                    else
                    {
                        var readStart = DateTime.Now;
                        Log(LogStatus.Info, string.Format("Binary content is {0} bytes.  Reading....", contentLength));
                        bin = new byte[(int)contentLength];
                        flashDevice.BlockRead(regionAddress, bin, 0, contentLength);
                        Log(LogStatus.Info, string.Format("Read {0} bytes of binary content ({1}).", contentLength, DateTime.Now - readStart));
                    }

                    // The monitor must be resumed on every path, so the catch below resumes it as
                    // well.
                    _serviceThread?.Resume();
                }
                else
                {
                    Log(LogStatus.Exception, "Flash device not available");
                    throw new CIUException("Flash device not available");
                }
            }
            catch (Exception e)
            {
                _serviceThread?.Resume();
                Log(LogStatus.Exception, string.Format("CheckCalStatus() - {0}", e));
                throw;
            }
        }

        /// <summary>
        /// Force the size of the flash device (no longer supported)
        /// </summary>
        /// <param name="flashSizeMb">Flash size in megabytes</param>
        public void ForceFlashSize(uint flashSizeMb)
        {
            Log(LogStatus.ApiEnter, string.Format("ICIUDDSLOCard.ForceFlashSize({0})", flashSizeMb));
            Log(LogStatus.Exception, "Force of flash size if no longer supported");
            throw new NotSupportedException("Force of flash size if no longer supported");
        }

        #endregion
        #region FREQUENCY PLANS

        protected override FrequencyPlan[] GetSupportedFrequencyPlans()
        {
            // Filter for the LO modules this card supports...
            return _supportedPlans.Where(x => SupportedLO.Contains(x.LO)).ToArray();
        }

        /// <summary>
        /// Get the static list of supported frequency plans
        /// </summary>
        private static FrequencyPlan[] _supportedPlans = new[]
            {
                // Plans where maximum performance is at maximum bandwidth, for 'general' use cases...
                // Source: Tall list for 24.5 with 1GHz collection bandwidth
                new FrequencyPlan(6000, LoOscillator.DDS, 10300, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter}, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter}),  // Range of 7000-9600
                new FrequencyPlan(6800, LoOscillator.DDS, 10300, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter}, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter}),  // Range of 7400-9800
                new FrequencyPlan(7600, LoOscillator.DDS, 10300, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter}, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter}),  // Range of 8200-10000
                new FrequencyPlan(8400, LoOscillator.DDS, 10300, new [] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter}, new [] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter}),     // Range of 8000-10000
                new FrequencyPlan(9200, 8800, 8899, LoOscillator.DDS, 10300, new [] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter}, new [] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter}),     // Range of 8000-10000
                new FrequencyPlan(9200, 8900, 9599, LoOscillator.DDS, 13500, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter}, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter}),     // Range of 19200-20000
                new FrequencyPlan(10000, LoOscillator.DDS, 13500, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter}, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter}), // Range of 11400-13300
                new FrequencyPlan(10800, LoOscillator.DDS, 13500, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter}, new [] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter}), // Range of 12200-14100
                new FrequencyPlan(11600, LoOscillator.DDS, 13500, new [] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterHighRFFilter}, new [] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterHighRFFilter}),   // Range of 11000-13000
                new FrequencyPlan(12400, LoOscillator.DDS, 13500, new [] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterHighRFFilter}, new [] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterHighRFFilter})    // Range of 11000-13000
            };
        #endregion

        /// <summary>
        /// Layout of the identification EEPROM on the DDS module
        /// </summary>
        internal class EEPROMParameters
        {
            public const ushort DDSPageSizeBytes = 16;
            public const ushort DDSEEPROMPartNumberOffset = 0;
            public const ushort DDSEEPROMPartNumberFieldLength = 16;
            public const ushort DDSEEPROMSerialNumberOffset = 16;
            public const ushort DDSEEPROMSerialNumberFieldLength = 16;
            public const ushort DDSEEPROMRevisionOffset = 32;
            public const ushort DDSEEPROMRevisionFieldLength = 16;
            public const string DDSSourcePart = "E7770-66806";
            public const string DDSDistributionPart = "E7770-66807";
            /// <summary>
            /// Unwritten EEPROM bytes read as 0xFF and are stripped as padding from text fields.
            /// </summary>
            public const byte EEPROMPadByte = 0xFF;
            /// <summary>
            /// A 128-byte EEPROM with 16-byte pages gives eight pages, starting at offsets 0 to
            /// 112.
            /// </summary>
            public const ushort EEPROMSizeBytes = 128;
        }

        /// <summary>
        /// Values of the Wyvern last command status register
        /// </summary>
        internal static class LastCommandStatus
        {
            public const int STATUS_IDLE = 0;
            public const int STATUS_LASTCMD_IN_PROGRESS = 1;
            public const int STATUS_LASTCMD_SUCCESS = 2;
            public const int STATUS_LASTCMD_ERROR = 3;
        }
    }
}
