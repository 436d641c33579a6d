/*
 * Extends calibration storage with file system creation, taking any mix of reinstall or wipe
 * options.
 */
namespace Keysight.UXM.Platform.CIU
{    
    public enum FileSystemOptions
    {
        Reinstall,
        WipeFlash
    }

    public interface ICIUCalibrationStorageEx : ICIUCalibrationStorage
    {
        void CreateFileSystem(params FileSystemOptions[] args);
    }
}
