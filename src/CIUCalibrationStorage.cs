/*
 * Stores calibration files either on the channel card's flash file system or in a folder on the
 * PC, choosing between the two by Location. The constructor selects flash, sets the PC folder
 * under the machine's common application data folder, and then logs which of the two stores it
 * finds usable. Each public operation logs its entry and exit and hands off to an internal
 * overload that takes a directory. Those overloads check IsValid, branch on Location, and wrap
 * flash file system errors in CIUException. Both stores use the layout
 * root\Calibration\Channel<ch>, which CreateFileSystem builds, and SetLocation must run before any
 * path is used because it computes the root.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.UXM.Platform.CIU
{
    internal class CIUCalibrationStorage : LoggerClient, ICIUCalibrationStorageEx
    {
        #region SECTION: Root locations

        /// <summary>
        /// Drive letter of the flash volume, so the flash calibration root becomes
        /// "A:\Calibration".
        /// </summary>
        internal static Char CalVolume { get { return 'A'; } }

        internal static UInt32 CalSizeMB { get { return 24; } }

        /// <summary>
        /// Folder name appended to both the flash volume and PCPath to form the calibration root.
        /// </summary>
        internal String CalRoot { get { return "Calibration"; } }

        /// <summary>
        /// Backing field for PCPath, assigned in the constructor after SetLocation(Flash), so it is
        /// still null while that first call runs; the flash branch does not read it.
        /// </summary>
        String _calibrationDirectoryPC;
        /// <summary>
        /// Current calibration root; SetLocation recomputes it and the CalRootPath setter replaces
        /// it.
        /// </summary>
        String _calibrationRootDirectory;

        /// <summary>
        /// The setter is only allowed while Location is PC and appends CalRoot to the value, so
        /// "D:\Data" gives "D:\Data\Calibration". It leaves PCPath unchanged, so a later
        /// SetLocation(PC) rebuilds the root from PCPath and discards this value.
        /// </summary>
        internal String CalRootPath
        {
            get { return _calibrationRootDirectory; }
            set
            {
                if (FileSystemLocation.Flash == Location)
                {
                    throw new NotSupportedException("Changing flash location not supported!");
                }
                else if (FileSystemLocation.PC == Location)
                {
                    _calibrationRootDirectory = String.Format("{0}\\{1}", value, CalRoot);
                }
                else
                {
                    throw new InvalidProgramException("Invalid file system location!");
                }
            }
        }

        /// <summary>
        /// Folder name is "Channel" followed by the string form of ch.
        /// </summary>
        internal String ChannelRoot(Channel ch)
        {
            return String.Format("Channel{0}", ch);
        }

        /// <summary>
        /// Joins the current root and the channel folder, so under flash this gives
        /// "A:\Calibration\Channel" followed by ch.
        /// </summary>
        internal String ChannelPath(Channel ch)
        {
            return String.Format("{0}\\{1}", CalRootPath, ChannelRoot(ch));
        }

        #endregion SECTION: Root locations

        /// <summary>
        /// Only used to suspend and resume the card's monitor thread around flash formatting in
        /// CreateFileSystem.
        /// </summary>
        CIUChannelCard Parent { get; set; }
        FlashFileSystem Flash { get; set; }

        /// <summary>
        /// Built from CalRootPath, so the result is only meaningful while Location is Flash. The
        /// checks short-circuit, so a null Flash returns false before InitialisationState is read,
        /// and an uninitialised flash returns false before any Exists call.
        /// </summary>
        internal Boolean IsFFSValid
        {
            get
            {
                return (Flash != null) &&
                       (FlashFileSystem.State.Initialised == Flash.InitialisationState) &&
                       Flash.Exists(CalRootPath, false) &&
                       Flash.Exists(ChannelPath(Channel.A), false) &&
                       Flash.Exists(ChannelPath(Channel.B), false);
            }
        }

        /// <summary>
        /// With Location PC this tests the folders under CalRootPath. While Location is Flash,
        /// CalRootPath is the flash root, so the PC root is built from PCPath, as SetLocation(PC)
        /// would.
        /// </summary>
        internal Boolean IsPCFSValid
        {
            get
            {
                String root = (FileSystemLocation.PC == Location) ? CalRootPath : String.Format("{0}\\{1}", PCPath, CalRoot);

                return Directory.Exists(root) &&
                       Directory.Exists(String.Format("{0}\\{1}", root, ChannelRoot(Channel.A))) &&
                       Directory.Exists(String.Format("{0}\\{1}", root, ChannelRoot(Channel.B)));
            }
        }

        /// <summary>
        /// Every file operation checks this first and throws NotImplementedException when it is
        /// false.
        /// </summary>
        public Boolean IsValid
        {
            get
            {
                Boolean result;

                if (FileSystemLocation.Flash == Location)
                {
                    result = IsFFSValid;
                }
                else if (FileSystemLocation.PC == Location)
                {
                    result = IsPCFSValid;
                }
                else
                {
                    throw new InvalidProgramException("Invalid file system location!");
                }
                return result;
            }
        }

        /// <summary>
        /// The steps run in a fixed order. SetLocation(Flash) runs first, so IsFFSValid tests
        /// "A:\Calibration". The PC folder is then set, so IsPCFSValid can build its root from
        /// PCPath. Location stays Flash even when only the PC store is detected, so a caller must
        /// call SetLocation(PC) before that store can be used.
        /// </summary>
        public CIUCalibrationStorage(CIUChannelCard parent, ref FlashFileSystem flash, Logger logger)
            : base(logger, String.Format("{0} CHCard {1} Storage", parent.Parent.Address, parent.BoardId))
        {
            var uxmRootDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            Flash = flash;
            Parent = parent;

            SetLocation(FileSystemLocation.Flash);

            // Path.Combine with a relative second part yields "<common application
            // data>\Keysight\S9100A\GenericCalibration".
            _calibrationDirectoryPC = Path.Combine(uxmRootDirectoryPath , "Keysight\\S9100A\\GenericCalibration");

            if (IsFFSValid)
            {
                Log(LogStatus.Info, "Detected file system on flash card");
            }
            else if (IsPCFSValid)
            {
                Log(LogStatus.Info, "Detected generic file system on PC");
            }
            else
            {
                Log(LogStatus.Error, "File system not valid - no calibration data will be available!");
            }
        }

        /// <summary>
        /// Lists the calibration root itself, not the channel folders. The exit log writes an empty
        /// string when the result is null.
        /// </summary>
        public void GetFiles(out String[] calibrationFiles)
        {
            Log(LogStatus.ApiEnter, "ICalibrationStorage.GetFiles()");

            GetFiles(CalRootPath, out calibrationFiles);

            Log(LogStatus.ApiExit, "ICalibrationStorage.GetFiles() : {0}", (calibrationFiles != null ? String.Join(",", calibrationFiles) : ""));
        }

        /// <summary>
        /// Only the entry names are returned, as ReadFile and DeleteFile take them; on flash,
        /// subdirectories are skipped.
        /// </summary>
        internal void GetFiles(String directory, out String[] calibrationFiles)
        {
            // Stays null unless at least one file is found, so callers get null rather than an
            // empty array for an empty folder.
            calibrationFiles = null;

            if (this.IsValid)
            {
                List<KeyValuePair<FlashFileSystem.FileSystemNode.ItemType, String>> flashDirectoryContents;
                
                List<String> fileNames = new List<String>();

                if (FileSystemLocation.Flash == Location)
                {
                    try
                    {
                        // Any FlashFileSystemException is turned into a CIUException that keeps
                        // the original as its inner exception.
                        Flash.GetDirectory(directory, out flashDirectoryContents);
                    }
                    catch (FlashFileSystemException e)
                    {
                        throw new CIUException("Error reading directory", e);
                    }

                    // Only entries of type File are kept, so the channel folders under the root do
                    // not appear in the list.
                    foreach (var dirItem in flashDirectoryContents)
                    {
                        if (FlashFileSystem.FileSystemNode.ItemType.File == dirItem.Key)
                        {
                            fileNames.Add(dirItem.Value);
                        }
                    }
                }
                else if (FileSystemLocation.PC == Location)
                {
                    // EnumerateFiles returns full paths of top-level files only; GetFileName
                    // strips them to the bare names that ReadFile and DeleteFile expect.
                    foreach (var fileName in Directory.EnumerateFiles(directory))
                    {
                        fileNames.Add(Path.GetFileName(fileName));
                    }
                }
                else
                {
                    throw new InvalidProgramException("Invalid file system location!");
                }

                if (fileNames.Count() > 0)
                {
                    calibrationFiles = fileNames.ToArray();
                }
            }
            else
            {
                Log(LogStatus.Exception, "File system not valid!");

                // An unusable store raises NotImplementedException, not CIUException, so callers
                // catching only CIUException will not see it.
                throw new NotImplementedException("File system not valid!");
            }
        }

        /// <summary>
        /// Reads a file from the calibration root into memory; the exit log reads content.Length.
        /// </summary>
        public void ReadFile(String calFileName, out Byte[] content)
        {
            Log(LogStatus.ApiEnter, "ICalibrationStorage.ReadFile({0})", calFileName);

            content = null;

            ReadFile(CalRootPath, calFileName, out content);

            Log(LogStatus.ApiExit, "ICalibrationStorage.ReadFile() : {0} bytes", content.Length);
        }

        /// <summary>
        /// Flash paths are joined with a backslash, and PC paths with Path.DirectorySeparatorChar.
        /// A missing PC file is logged and raises CIUException; on flash, only
        /// FlashFileSystemException from GetFile is wrapped.
        /// </summary>
        internal void ReadFile(String directory, String calFileName, out Byte[] content)
        {
            content = null;

            if (this.IsValid)
            {
                if (FileSystemLocation.Flash == Location)
                {
                    try
                    {
                        Flash.GetFile(String.Format("{0}\\{1}", directory, calFileName), out content);
                    }
                    catch (FlashFileSystemException e)
                    {
                        throw new CIUException("Error reading file", e);
                    }
                }
                else if (FileSystemLocation.PC == Location)
                {
                    if (File.Exists(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName)))
                    {
                        content = File.ReadAllBytes(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName));
                    }
                    else
                    {
                        Log(LogStatus.Error, "Error reading file - {0} doesn't exist", new Object[]{String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName)});
                        throw new CIUException(String.Format("Error reading file - {0}{1}{2} - doesn't exist! ", directory, Path.DirectorySeparatorChar, calFileName));
                    }
                }
                else
                {
                    throw new InvalidProgramException("Invalid file system location!");
                }
            }
            else
            {
                Log(LogStatus.Exception, "File system not valid!");

                throw new NotImplementedException("File system not valid!");
            }
        }

        /// <summary>
        /// Copies a file from the calibration root to localPath on the PC instead of returning its
        /// bytes.
        /// </summary>
        public void ReadFile(String calFileName, String localPath)
        {
            Log(LogStatus.ApiEnter, "ICalibrationStorage.ReadFile({0}, {1})", calFileName, localPath);

            ReadFile(CalRootPath, calFileName, localPath);

            Log(LogStatus.ApiExit, "ICalibrationStorage.ReadFile()");
        }

        internal void ReadFile(String directory, String calFileName, String localPath)
        {
            if (this.IsValid)
            {
                if (FileSystemLocation.Flash == Location)
                {
                    try
                    {
                        // Flash.GetFile writes straight to localPath; unlike the byte overload, a
                        // failure is logged here before it is wrapped.
                        Flash.GetFile(String.Format("{0}\\{1}", directory, calFileName), localPath);
                    }
                    catch (FlashFileSystemException e)
                    {
                        Log(LogStatus.Exception, "Error reading file", e);

                        throw new CIUException("Error reading file", e);
                    }
                }
                else if (FileSystemLocation.PC == Location)
                {
                    if (File.Exists(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName)))
                    {
                        // The overwrite argument is true, so an existing file at localPath is
                        // replaced.
                        File.Copy(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName), localPath, true);
                    }
                    else
                    {
                        Log(LogStatus.Error, "Error reading file - {0} doesn't exist", new Object[] { String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName) });
                        throw new CIUException(String.Format("Error reading file - {0}{1}{2} - doesn't exist! ", directory, Path.DirectorySeparatorChar, calFileName));
                    }
                }
                else
                {
                    throw new InvalidProgramException("Invalid file system location!");
                }
            }
            else
            {
                Log(LogStatus.Exception, "File system not valid!");

                throw new NotImplementedException("File system not valid!");
            }
        }

        /// <summary>
        /// Writes content to the calibration root. content must be non-null, because its Length is
        /// read for the log before anything is written.
        /// </summary>
        public void WriteFile(String calFileName, Byte[] content, Boolean overwrite = false)
        {
            Log(LogStatus.ApiEnter, "ICalibrationStorage.WriteFile({0}, {1} bytes, {2})", calFileName, content.Length, overwrite);

            WriteFile(CalRootPath, calFileName, content, overwrite);

            Log(LogStatus.ApiExit, "ICalibrationStorage.WriteFile()");
        }

        /// <summary>
        /// If the target exists, overwrite=false raises CIUException and overwrite=true deletes it
        /// first. Because the delete comes before the add, a failing add leaves no file under that
        /// name.
        /// </summary>
        internal void WriteFile(String directory, String calFileName, Byte[] content, Boolean overwrite = false)
        {
            if (this.IsValid)
            {
                if (FileSystemLocation.Flash == Location)
                {
                    try
                    {
                        if (Flash.Exists(String.Format("{0}\\{1}", directory, calFileName), true))
                        {
                            if (overwrite)
                            {
                                Log(LogStatus.Info, "Delete existing calibration file {0} prior to overwrite", calFileName);
                                Flash.RemoveFile(String.Format("{0}\\{1}", directory, calFileName));
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Cannot write existing calibration file {0}", calFileName);
                                // Thrown inside the try block, but only FlashFileSystemException
                                // is caught there, so this CIUException reaches the caller
                                // unchanged.
                                throw new CIUException("Calibration file exists!");
                            }
                        }

                        Flash.AddFile(directory, calFileName, content);
                    }
                    catch (FlashFileSystemException e)
                    {
                        throw new CIUException("Error writing file", e);
                    }
                }
                else if (FileSystemLocation.PC == Location)
                {
                    if (File.Exists(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName)))
                    {
                        if (overwrite)
                        {
                            Log(LogStatus.Info, "Delete existing calibration file {0} prior to overwrite", calFileName);
                            File.Delete(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName));
                        }
                        else
                        {
                            Log(LogStatus.Exception, "Cannot write existing calibration file {0}", calFileName);
                            throw new CIUException("Calibration file exists!");
                        }
                    }

                    // FileMode.Create creates the file or truncates an existing one.
                    // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so
                    // the file holds exactly content.
                    using (BinaryWriter w = new BinaryWriter(File.Open(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName), FileMode.Create)))
                    {
                        w.Write(content);
                    }
                }
                else
                {
                    throw new InvalidProgramException("Invalid file system location!");
                }
            }
            else
            {
                Log(LogStatus.Exception, "File system not valid!");

                throw new NotImplementedException("File system not valid!");
            }
        }

        /// <summary>
        /// Copies the PC file at localPath into the calibration root under calFileName.
        /// </summary>
        public void WriteFile(String calFileName, String localPath, Boolean overwrite = false)
        {
            Log(LogStatus.ApiEnter, "ICalibrationStorage.WriteFile({0}, {1}, {2})", calFileName, localPath, overwrite);

            WriteFile(CalRootPath, calFileName, localPath, overwrite);

            Log(LogStatus.ApiExit, "ICalibrationStorage.WriteFile()");
        }

        /// <summary>
        /// Follows the same existence and overwrite rules as the byte overload; the source is a
        /// file on the PC instead of a byte array.
        /// </summary>
        internal void WriteFile(String directory, String calFileName, String localPath, Boolean overwrite = false)
        {
            if (this.IsValid)
            {
                if (FileSystemLocation.Flash == Location)
                {
                    try
                    {
                        if (Flash.Exists(String.Format("{0}\\{1}", directory, calFileName), true))
                        {
                            if (overwrite)
                            {
                                Log(LogStatus.Info, "Delete existing calibration file {0} prior to overwrite", calFileName);
                                Flash.RemoveFile(String.Format("{0}\\{1}", directory, calFileName));
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Cannot write existing calibration file {0}", calFileName);
                                throw new CIUException("Calibration file exists!");
                            }
                        }

                        Flash.AddFile(directory, calFileName, localPath);
                    }
                    catch (FlashFileSystemException e)
                    {
                        throw new CIUException("Error writing file", e);
                    }
                }
                else if (FileSystemLocation.PC == Location)
                {
                    if (File.Exists(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName)))
                    {
                        if (overwrite)
                        {
                            Log(LogStatus.Info, "Delete existing calibration file {0} prior to overwrite", calFileName);
                            File.Delete(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName));
                        }
                        else
                        {
                            Log(LogStatus.Exception, "Cannot write existing calibration file {0}", calFileName);
                            throw new CIUException("Calibration file exists!");
                        }
                    }

                    // Uses the form of File.Copy that does not overwrite; any existing target was
                    // deleted just above, and a non-overwrite request has already thrown.
                    File.Copy(localPath, String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName));
                }
                else
                {
                    throw new InvalidProgramException("Invalid file system location!");
                }
            }
            else
            {
                Log(LogStatus.Exception, "File system not valid!");

                throw new NotImplementedException("File system not valid!");
            }
        }

        /// <summary>
        /// Leaves the folder in place and removes only its top-level files; subfolders and their
        /// contents are kept.
        /// </summary>
        private void CreateCleanDirectory(String path)
        {
            if (!Directory.Exists(path)) // if it doesn't exist, create
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                foreach (var filename in Directory.EnumerateFiles(path)) // if it exists, delete all files
                {
                    File.Delete(filename);
                }
            // directory itself isn't deleted, as this can case issues with Windows
            } 
        }

        /// <summary>
        /// On flash, an uninitialised file system is always reinstalled. An initialised one needs
        /// Reinstall or WipeFlash, with Reinstall winning when both are given, and with neither it
        /// throws CIUException. A null args array counts as no options. On the PC, the folders are
        /// created or emptied of files. Flash must be non-null when Location is Flash.
        /// </summary>
        public void CreateFileSystem(params FileSystemOptions[] args)
        {
            if (FileSystemLocation.Flash == Location)
            {
                var reinstall = true;
                var wipe = false;

                if (FlashFileSystem.State.Initialised == Flash.InitialisationState)
                {
                    if ((null != args) && args.Contains(FileSystemOptions.Reinstall))
                    {
                        Log(LogStatus.Warning, "Requested to create and overwrite existing file system!");
                        reinstall = true;
                       
                    }
                    else if ((null != args) && args.Contains(FileSystemOptions.WipeFlash))
                    {
                        Log(LogStatus.Warning, "Requested to erase existing file system!");
                        reinstall = false;
                        wipe = true;
                    }
                    else
                    {
                        reinstall = false;
                        throw new CIUException("Can't create file system on top of existing data!");
                    }
                }

                if (reinstall)
                {
                    try
                    {
                        // The monitor thread is suspended for the whole flash operation and
                        // resumed in finally, including when initialisation fails.
                        Parent.SuspendMonitorThread(true, "CreateFileSystem");

                        Log(LogStatus.Info, "Initialising flash file system....");

                        Flash.Initialise(FlashFileSystem.InitialisationOptions.Reinstall);

                        Log(LogStatus.Info, "Initialised flash file system.");

                        Log(LogStatus.Info, "Creating directory for calibration files....");

                        // The root must exist before the channel folders are created inside it.
                        // CalRootPath here is "A:\Calibration", because Location is Flash.
                        Flash.CreateDirectory(String.Format("{0}:\\", CalVolume), CalRoot);

                        Log(LogStatus.Info, "Created calibration file directory");

                        Log(LogStatus.Info, "Creating directory for Channel A calibration files....");

                        Flash.CreateDirectory(String.Format("{0}\\", CalRootPath), ChannelRoot(Channel.A));

                        Log(LogStatus.Info, "Created Channel A calibration file directory");

                        Log(LogStatus.Info, "Creating directory for Channel B calibration files....");

                        Flash.CreateDirectory(String.Format("{0}\\", CalRootPath), ChannelRoot(Channel.B));

                        Log(LogStatus.Info, "Created Channel B calibration file directory");
                    }
                    catch (FlashException e)
                    {
                        Log(LogStatus.Error, "Failed to initialise flash file system {0}", e);
                        throw;
                    }
                    catch (FlashFileSystemException e)
                    {
                        throw new CIUException("Error reading directory", e);
                    }
                    finally
                    {
                        Parent.SuspendMonitorThread(false, "CreateFileSystem");
                    }
                }
                else if (wipe == true)
                {
                    try
                    {
                        Parent.SuspendMonitorThread(true, "CreateFileSystem");
                        Log(LogStatus.Info, "Wiping flash file system....");

                        Flash.Initialise(FlashFileSystem.InitialisationOptions.Wipe);
                    }
                    catch (FlashException e)
                    {
                        Log(LogStatus.Error, "Failed to wipe flash file system {0}", e);
                        throw;
                    }
                    catch (FlashFileSystemException e)
                    {
                        throw new CIUException("Error reading directory", e);
                    }
                    finally
                    { 
                        Parent.SuspendMonitorThread(false, "CreateFileSystem");
                    }
                }
            }
            else if (FileSystemLocation.PC == Location)
            {
                // PCPath is created first; the root and each channel folder are then handled
                // separately, because clearing the root removes only its own files and not those
                // in the channel folders. The root comes from CalRootPath, so a value set through
                // its setter is used here.
                if (!Directory.Exists(PCPath)) // if it doesn't exist, create
                {
                    Directory.CreateDirectory(PCPath);
                }

                CreateCleanDirectory(CalRootPath);
                CreateCleanDirectory(ChannelPath(Channel.A));
                CreateCleanDirectory(ChannelPath(Channel.B));
            }
            else
            {
                throw new InvalidProgramException("Invalid file system location!");
            }
        }

        public void DeleteFile(String calFileName)
        {
            Log(LogStatus.ApiEnter, "ICalibrationStorage.DeleteFile({0})", calFileName);

            DeleteFile(CalRootPath, calFileName);

            Log(LogStatus.ApiExit, "ICalibrationStorage.DeleteFile()");
        }

        /// <summary>
        /// A missing file raises CIUException on both stores. On flash, the Exists check sits
        /// outside the try block, so only errors from RemoveFile are wrapped.
        /// </summary>
        internal void DeleteFile(String directory, String calFileName)
        {
            if (this.IsValid)
            {
                if (FileSystemLocation.Flash == Location)
                {
                    if (Flash.Exists(String.Format("{0}\\{1}", directory, calFileName), true))
                    {
                        Log(LogStatus.Info, "Delete existing calibration file {0}", calFileName);

                        try
                        {
                            Flash.RemoveFile(String.Format("{0}\\{1}", directory, calFileName));
                        }
                        catch (FlashFileSystemException e)
                        {
                            throw new CIUException("Error deleting file", e);
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "File doesn't exist!");
                        throw new CIUException("File doesn't exist!");
                    }
                }
                else if (FileSystemLocation.PC == Location)
                {
                    if (File.Exists(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName)))
                    {
                        File.Delete(String.Format("{0}{1}{2}", directory, Path.DirectorySeparatorChar, calFileName));
                    }
                    else
                    {
                        Log(LogStatus.Exception, "File doesn't exist!");
                        throw new CIUException("File doesn't exist!");
                    }
                }
                else
                {
                    throw new InvalidProgramException("Invalid file system location!");
                }
            }
            else
            {
                Log(LogStatus.Exception, "File system not valid!");

                throw new NotImplementedException("File system not valid!");
            }
        }

        /// <summary>
        /// Recomputes the root from scratch; with PC this gives "&lt;PCPath&gt;\Calibration".
        /// Location is assigned before the value is checked, so an unknown location is stored
        /// before the exception is thrown, and the root keeps its previous value.
        /// </summary>
        public void SetLocation(FileSystemLocation location)
        {
            Log(LogStatus.ApiEnter, "ICalibrationStorage.SetLocation({0})", location);

            Location = location;

            if (FileSystemLocation.Flash == Location)
            {
                _calibrationRootDirectory = String.Format("{0}:\\{1}", CalVolume, CalRoot);
            }
            else if (FileSystemLocation.PC == Location)
            {
                _calibrationRootDirectory = String.Format("{0}\\{1}", PCPath, CalRoot);
            }
            else
            {
                throw new InvalidProgramException("Invalid file system location!");
            }

            Log(LogStatus.ApiExit, "ICalibrationStorage.SetLocation()");
        }

        /// <summary>
        /// Changed only through SetLocation, which keeps it consistent with the root path.
        /// </summary>
        public FileSystemLocation Location { get; private set; }

        /// <summary>
        /// Setting this does not move CalRootPath until SetLocation(PC) runs again; IsPCFSValid
        /// reads it directly while Location is Flash.
        /// </summary>
        public String PCPath
        {
            get { return _calibrationDirectoryPC; }
            set { _calibrationDirectoryPC = value; }
        }
    }
}
