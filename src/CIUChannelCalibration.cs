/*
 * Serves per-channel calibration for one card channel: reports whether calibration files exist,
 * works out a calibration status from the storage location and its validity flags, returns default
 * alignment values for an RF frequency, and passes file operations through to a
 * CIUCalibrationStorage. Every file operation resolves this channel's directory with
 * CalibrationStore.ChannelPath(AssociateChannelId) and wraps the forwarded call in ApiEnter and
 * ApiExit log entries. The default alignment table is static: the first constructor builds it
 * under _sync, and all instances share it. GetAlignmentValues answers from that table only while
 * CalibrationAvailable is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.HiSlip.Client;
using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Calibration implementing SCPI methods (E7770A/B FLIC)
    /// </summary>
    internal class CIUChannelCalibration : LoggerClient, ICIUChannelCalibration, ICIUCalibrationStorage
    {

        /// <summary>
        /// Default alignment data for an RF frequency range
        /// </summary>
        private struct DefaultCalibrationData
        {
            /// <summary>
            /// Both bounds are inclusive in the lookup in GetAlignmentValues, and as ushort they
            /// cannot exceed 65535 MHz.
            /// </summary>
            public ushort RFStartFrequencyMHz;
            public ushort RFStopFrequencyMHz;
            public AlignmentInformation Alignments;
        }

        /// <summary>
        /// Global static storage
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Null until the first constructor runs, then holds two contiguous ranges, 6000–8799 MHz
        /// and 8800–12000 MHz, which every instance reads.
        /// </summary>
        private static DefaultCalibrationData[] DefaultCalibration;

        /// <summary>
        /// Calibration storage interface
        /// </summary>
        private CIUCalibrationStorage CalibrationStore { get; set; }

        /// <summary>
        /// Calibration data available from flash location ONLY!!!
        /// </summary>
        public bool CalibrationAvailable
        {
            get
            {
                // Availability needs a valid store and more than one file in the channel path, so
                // a listing with a single file or a null listing reports false, while two files
                // report true.
                var valid = false;
                if (CalibrationStore.IsValid)
                {
                    string[] calFiles;
                    CalibrationStore.GetFiles(CalibrationStore.ChannelPath(AssociateChannelId), out calFiles);
                    if (calFiles != null && calFiles.Length > 1)
                    {
                        valid = true;
                    }
                }
                return (valid);
            }
        }

        /// <summary>
        /// Calibration status of the current cal path
        /// </summary>
        public CalibrationStatus CalibrationStatus
        {
            get
            {
                CalibrationStatus retVal;

                // Flash with a valid FFS reports Calibrated or Uncalibrated depending on
                // CalibrationAvailable. Flash without a valid FFS falls back to GenericCalibration
                // when the PC file system is valid. PC reports GenericCalibration only when the PC
                // file system is valid, and any other outcome is Uncalibrated.
                switch (CalibrationStore.Location)
                {
                    case FileSystemLocation.Flash:
                        // There should be at least the index file in there
                        if (CalibrationStore.IsFFSValid)
                        {
                            if (CalibrationAvailable)
                                retVal = CalibrationStatus.Calibrated;
                            else
                                retVal = CalibrationStatus.Uncalibrated;
                        }
                        else if (CalibrationStore.IsPCFSValid)
                        {
                            retVal = CalibrationStatus.GenericCalibration;
                        }
                        else
                        {
                            retVal = CalibrationStatus.Uncalibrated;
                        }
                        break;
                    case FileSystemLocation.PC:
                        if (CalibrationStore.IsPCFSValid)
                        {
                            retVal = CalibrationStatus.GenericCalibration;
                        }
                        else
                        {
                            retVal = CalibrationStatus.Uncalibrated;
                        }
                        break;
                    default:
                        // Any location other than Flash or PC is logged and then raised as
                        // InvalidProgramException, so this getter has no default status.
                        Log(LogStatus.Exception, "Invalid file system location ({0})", new object[] { CalibrationStore.Location });
                        throw new System.InvalidProgramException("Invalid flash location!");
                }

                return (retVal);
            }
        }

        /// <summary>
        /// Unique identifier to identify which port this handle services
        /// </summary>
        private Channel AssociateChannelId { get; set; }

        /// <summary>
        /// The ctor gives the containing channel and cal storage for this instance of ChannelCalibration
        /// </summary>
        public CIUChannelCalibration(CIUChannelCard parent, ref CIUCalibrationStorage calStorage, Channel channel, Logger logger)
            : base(logger, String.Format("{0} Card {1}, storage",parent.Parent.Address,parent.BoardId))
        {
            // Only the store reference is kept; ChannelPath(channel) later picks this channel's
            // directory in it for every file call.
            CalibrationStore = calStorage;
            AssociateChannelId = channel;

            // The lock together with the null check means that only one constructor builds the
            // table, even when channels are created concurrently.
            lock (_sync)
            {
                if (DefaultCalibration == null)
                {
                    // The list is converted to an array and published only at the end, so
                    // DefaultCalibration goes straight from null to the complete two-entry array.
                    List<DefaultCalibrationData> cal = new List<DefaultCalibrationData>();

                    // 6 - 8.8 GHz
                    DefaultCalibrationData calRangeA = new DefaultCalibrationData
                    {
                        RFStartFrequencyMHz = 6000,
                        RFStopFrequencyMHz = 8799,
                        Alignments = new AlignmentInformation
                        {
                            LOAtt1 = 15.5,
                            LOAtt2 = 15.5,
                            UCStageAmplify = false,
                            AttenuatorSettings = new Dictionary<UpDownPowerGainControl, AlignmentValue>()
                        }
                    };
                    // IF attenuators are stored in Decibels and the others as Raw counts.
                    // Dictionary.Add throws on a repeated key, so each control appears once per
                    // range.
                    calRangeA.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.IFVATT1UC, new AlignmentValue { Alignment = 22, Quantity = AttenuationQuantity.Decibels });
                    calRangeA.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT2UC, new AlignmentValue { Alignment = 9830, Quantity = AttenuationQuantity.Raw });
                    calRangeA.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT3UC, new AlignmentValue { Alignment = 9830, Quantity = AttenuationQuantity.Raw });
                    calRangeA.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT1DC, new AlignmentValue { Alignment = 10813, Quantity = AttenuationQuantity.Raw });
                    calRangeA.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT2DC, new AlignmentValue { Alignment = 0, Quantity = AttenuationQuantity.Raw });
                    calRangeA.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT3DC, new AlignmentValue { Alignment = 0, Quantity = AttenuationQuantity.Raw });
                    calRangeA.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.IFVATT4DC, new AlignmentValue { Alignment = 23, Quantity = AttenuationQuantity.Decibels });
                    cal.Add(calRangeA);


                    // 8.8 - 12 GHz
                    DefaultCalibrationData calRangeB = new DefaultCalibrationData
                    {
                        RFStartFrequencyMHz = 8800,
                        RFStopFrequencyMHz = 12000,
                        Alignments = new AlignmentInformation
                        {
                            LOAtt1 = 15.5,
                            LOAtt2 = 3.5,
                            UCStageAmplify = false,
                            AttenuatorSettings = new Dictionary<UpDownPowerGainControl, AlignmentValue>()
                        }
                    };
                    // Range B differs from range A only in LOAtt2 (3.5 against 15.5), IFVATT1UC
                    // (16 dB against 22 dB) and VATT3DC (14909 raw against 0).
                    calRangeB.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.IFVATT1UC, new AlignmentValue { Alignment = 16, Quantity = AttenuationQuantity.Decibels });
                    calRangeB.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT2UC, new AlignmentValue { Alignment = 9830, Quantity = AttenuationQuantity.Raw });
                    calRangeB.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT3UC, new AlignmentValue { Alignment = 9830, Quantity = AttenuationQuantity.Raw });
                    calRangeB.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT1DC, new AlignmentValue { Alignment = 10813, Quantity = AttenuationQuantity.Raw });
                    calRangeB.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT2DC, new AlignmentValue { Alignment = 0, Quantity = AttenuationQuantity.Raw });
                    calRangeB.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.VATT3DC, new AlignmentValue { Alignment = 14909, Quantity = AttenuationQuantity.Raw });
                    calRangeB.Alignments.AttenuatorSettings.Add(UpDownPowerGainControl.IFVATT4DC, new AlignmentValue { Alignment = 23, Quantity = AttenuationQuantity.Decibels });
                    cal.Add(calRangeB);
                    DefaultCalibration = cal.ToArray();
                }
            }
        }

        /// <summary>
        /// Retrieve the alignment values for the given RF frequency and power levels
        /// </summary>
        /// <param name="rfFrequencyMHz"></param>
        /// <param name="rxPower"></param>
        /// <param name="txPower"></param>
        /// <param name="alignmentInfo"></param>
        public void GetAlignmentValues(uint rfFrequencyMHz, double rxPower, double txPower, out AlignmentInformation alignmentInfo)
        {
            // rxPower and txPower are only logged; the entry is chosen from the frequency alone.
            Log(LogStatus.ApiEnter, "ICIUCalibration.GetAlignmentValues({0}, {1}, {2})", new object[] { rfFrequencyMHz, rxPower, txPower });

            // Lookup from calibration files is not supported here
            if (CalibrationAvailable)
            {
                // When the channel has calibration files, the method refuses to use the default
                // table and throws NotImplementedException instead.
                Log(LogStatus.Exception, "Calibration lookup should be retrieved from calibration files via E7770CalFileLibrary");
                throw new System.NotImplementedException("Calibration lookup should be retrieved from calibration files via E7770CalFileLibrary");
            }

            // Find the entry in the default table which is represented by the current correction parameters
            DefaultCalibrationData cal = DefaultCalibration.First(x => rfFrequencyMHz >= x.RFStartFrequencyMHz && rfFrequencyMHz <= x.RFStopFrequencyMHz);
            // The First lookup above throws InvalidOperationException outside 6000–12000 MHz (for
            // example 5999 or 12001). Inside that span, 8799 picks range A and 8800 picks range B.
            // The Alignments value of the matching entry is handed back as found.
            alignmentInfo = cal.Alignments;

            Log(LogStatus.ApiExit, "ICIUCalibration.GetAlignmentValues()");
        }

        #region ICIUCalibrationStorage methods
        /// <summary>
        /// Retrieve the currently defined calibration data for this channel, as per the file location
        /// </summary>
        /// <param name="calibrationFiles">All the files in the channel file system path</param>
        public void GetFiles(out string[] calibrationFiles)
        {
            Log(LogStatus.ApiEnter, "ICIUCalibrationStorage.GetFiles()");

            // Lists whatever the store returns for this channel's path under its current location.
            CalibrationStore.GetFiles(CalibrationStore.ChannelPath(AssociateChannelId), out calibrationFiles);

            // A null listing is logged as an empty string; otherwise the file names are joined
            // with commas.
            Log(LogStatus.ApiExit, "ICIUCalibrationStorage.GetFiles() : {0}", new object[] { (calibrationFiles != null ? string.Join(",", calibrationFiles) : "") });
        }

        /// <summary>
        /// Update the cal file...
        /// </summary>
        /// <param name="calFileName"></param>
        /// <param name="localPath"></param>
        /// <param name="overwrite"></param>
        public void WriteFile(string calFileName, string localPath, bool overwrite = false)
        {
            Log(LogStatus.ApiEnter, "ICIUCalibrationStorage.WriteFile({0}, {1}, {2})", new object[] { calFileName, localPath, overwrite });

            // Copies the file at localPath into the channel path under calFileName; overwrite
            // defaults to false and is passed to the store unchanged.
            CalibrationStore.WriteFile(CalibrationStore.ChannelPath(AssociateChannelId), calFileName, localPath, overwrite);

            Log(LogStatus.ApiExit, "ICIUCalibrationStorage.WriteFile()");
        }

        /// <summary>
        /// Write content directly into a file
        /// </summary>
        /// <param name="calFileName"></param>
        /// <param name="content"></param>
        /// <param name="overwrite"></param>
        public void WriteFile(string calFileName, byte[] content, bool overwrite = false)
        {
            Log(LogStatus.ApiEnter, "ICIUCalibrationStorage.WriteFile({0}, {1}, {2})", new object[] { calFileName, content, overwrite });

            // Same as the path overload, but the bytes come from memory instead of a local file.
            CalibrationStore.WriteFile(CalibrationStore.ChannelPath(AssociateChannelId), calFileName, content, overwrite);

            Log(LogStatus.ApiExit, "ICIUCalibrationStorage.WriteFile()");
        }

        /// <summary>
        /// Write a file out to a local host location
        /// </summary>
        /// <param name="calFileName"></param>
        /// <param name="localPath"></param>
        public void ReadFile(string calFileName, string localPath)
        {
            Log(LogStatus.ApiEnter, "ICIUCalibrationStorage.ReadFile({0}, {1})", new object[] { calFileName, localPath });

            // The reverse direction: the file in the channel path is copied out to localPath on
            // the host.
            CalibrationStore.ReadFile(CalibrationStore.ChannelPath(AssociateChannelId), calFileName, localPath);

            Log(LogStatus.ApiExit, "ICIUCalibrationStorage.ReadFile()");
        }

        /// <summary>
        /// Read the file and stream it back to the local host
        /// </summary>
        /// <param name="calFileName"></param>
        /// <param name="content"></param>
        public void ReadFile(string calFileName, out byte[] content)
        {
            Log(LogStatus.ApiEnter, "ICIUCalibrationStorage.ReadFile({0})", new object[] { calFileName });

            // The bytes come back through the out parameter from the store, and the array itself
            // is passed to the exit log.
            CalibrationStore.ReadFile(CalibrationStore.ChannelPath(AssociateChannelId), calFileName, out content);

            Log(LogStatus.ApiExit, "ICIUCalibrationStorage.ReadFile() : {0}", new object[] { content });
        }

        /// <summary>
        /// Delete the cal file from the given path.
        /// </summary>
        /// <param name="calFileName"></param>
        public void DeleteFile(string calFileName)
        {
            Log(LogStatus.ApiEnter, "ICIUCalibrationStorage.DeleteFile({0})", new object[] { calFileName });

            // Removes calFileName only from this channel's path under the store's current
            // location.
            CalibrationStore.DeleteFile(CalibrationStore.ChannelPath(AssociateChannelId), calFileName);

            Log(LogStatus.ApiExit, "ICIUCalibrationStorage.DeleteFile()");
        }

        /// <summary>
        /// This card's storage is available and can be accessed
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Reflects the validity of the whole store rather than of this channel's
                // directory, so it can be true while CalibrationAvailable is false.
                return (CalibrationStore.IsValid);
            }
        }

        #endregion

        public void SetLocation(FileSystemLocation location)
        {
            // Changing the location on the store changes the branch taken in CalibrationStatus and
            // which file system the later file calls use.
            CalibrationStore.SetLocation(location);
        }

        public FileSystemLocation Location
        {
            get { return (CalibrationStore.Location); }
        }
        public string PCPath
        {
            // PCPath is the store's CalRootPath under another name; setting it writes straight
            // through to the store.
            get { return (CalibrationStore.CalRootPath); }
            set { CalibrationStore.CalRootPath = value; }
        }
    }
}
