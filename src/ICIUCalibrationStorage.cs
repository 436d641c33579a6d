using System.Collections.Generic;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Calibration file storage
    /// </summary>
    public interface ICIUCalibrationStorage
    {
        /// <summary>
        /// Storage is valid
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// List stored calibration files
        /// </summary>
        /// <param name="calibrationFiles">file names</param>
        void GetFiles(out string[] calibrationFiles);
        /// <summary>
        /// Store a local file
        /// </summary>
        /// <param name="calFileName">stored file name</param>
        /// <param name="localPath">local file</param>
        /// <param name="overwrite">replace existing file</param>
        void WriteFile(string calFileName, string localPath, bool overwrite = false);
        /// <summary>
        /// Store file content
        /// </summary>
        /// <param name="calFileName">stored file name</param>
        /// <param name="content">file content</param>
        /// <param name="overwrite">replace existing file</param>
        void WriteFile(string calFileName, byte[] content, bool overwrite = false);
        /// <summary>
        /// Read a stored file to a local file
        /// </summary>
        /// <param name="calFileName">stored file name</param>
        /// <param name="localPath">local file</param>
        void ReadFile(string calFileName, string localPath);
        /// <summary>
        /// Read a stored file content
        /// </summary>
        /// <param name="calFileName">stored file name</param>
        /// <param name="content">file content</param>
        void ReadFile(string calFileName, out byte[] content);
        /// <summary>
        /// Delete a stored file
        /// </summary>
        /// <param name="calFileName">stored file name</param>
        void DeleteFile(string calFileName);
        /// <summary>
        /// Select storage location
        /// </summary>
        /// <param name="location">storage location</param>
        void SetLocation(FileSystemLocation location);
        /// <summary>
        /// Current storage location
        /// </summary>
        FileSystemLocation Location { get; }
        /// <summary>
        /// Path used for PC storage
        /// </summary>
        string PCPath { get; set; }
    }
}
