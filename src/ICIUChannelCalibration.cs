using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.UXM.Platform.CIU
{        
    /// <summary>
    /// Calibration alignment information
    /// </summary>
    public interface ICIUChannelCalibration : ICIUCalibrationStorage
    {
        /// <summary>
        /// Current status of calibration
        /// </summary>
        CalibrationStatus CalibrationStatus { get; }

        /// <summary>
        /// Is calibration currently available
        /// </summary>
        bool CalibrationAvailable { get; }
        /// <summary>
        /// Determine freuqncy response correct factor
        /// </summary>
        /// <param name="rfFrequencyMHz"></param>
        /// <param name="rxPower"></param>
        /// <param name="txPower"></param>
        /// <param name="alignmentInfo"></param>
        void GetAlignmentValues(uint rfFrequencyMHz, double rxPower, double txPower, out AlignmentInformation alignmentInfo);
    }
}
