/*
 * Keeps a small file system inside one flash range: a 256-byte volume header at BaseAddress, then
 * a table of 2-byte records with one record per data cluster, then the clusters themselves
 * starting on an erase-block boundary. Each file or directory is a chain of clusters, and the
 * first cluster of the chain begins with a 256-byte item header. Initialise erases, recreates or
 * loads the volume; loading reads the header and record table back and rebuilds an in-memory
 * FileSystemNode tree from the chain starts. Initialise must therefore succeed before any
 * directory or file operation, since all of them work from that tree. Adding an item writes its
 * data first and links its records afterwards, while removing an item sets its records to the
 * freed value. CheckForReallocatableSectors later erases whole blocks of freed clusters and the
 * metadata block that holds their records, then rewrites the header and the remaining records so
 * those clusters can be used again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.IO;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Mini flash file system stored on the Flash. Intended for small discrete
    /// pieces of read-only data. Files are immutable. Directories/volumes are
    /// append-only. No compaction, wear levelling, insertions or in-progress-of
    /// writes support. Minimal bad-block support. No performance optimisation.
    /// </summary>
    /// <remarks>
    /// Operational requirement: A particular address should always map to the same
    /// flash location. This should be ensured with the memory map
    /// </remarks>
    internal class FlashFileSystem
    {
        /// <summary>
        /// Separator of the on-flash paths (A:\dir\file), whatever the host uses.
        /// </summary>
        private const char DirectorySeparator = '\\';

        /// <summary>
        /// Device that every read, write and erase goes through; the addresses passed to it are
        /// absolute flash addresses computed from BaseAddress and the header fields.
        /// </summary>
        private IBlockFlash _flashDevice;
        /// <summary>
        /// In-memory copy of the 256-byte volume header. Initialise fills it from flash and Create
        /// builds it fresh. CheckForReallocatableSectors writes it back unchanged after erasing the
        /// first metadata block. NumberOfClusters, FileSystemSize and the space properties read it,
        /// so they need a prior Initialise.
        /// </summary>
        private FileSystemHeader _flashHeader;
        /// <summary>
        /// In-memory mirror of the on-flash record table, one ushort per data cluster. Each
        /// allocation or removal changes an entry here and then programs the matching 2-byte record
        /// in flash, so the two must be kept in step.
        /// </summary>
        private FileSystemClusters _fileSystemClusters;

        /// <summary>
        /// Initialises a new instance of the file system
        /// </summary>
        /// <param name="flashDevice">Underlying flash device controller</param>
        /// <param name="baseAddress">Base address in the flash area to begin the file system</param>
        /// <param name="range">Total size of the file system.</param>
        /// <param name="clusterSize">Allocation chunk size. Minimum size.</param>
        /// <param name="volume">Volume name (one character)</param>
        public FlashFileSystem(IBlockFlash flashDevice, uint baseAddress, uint range, ushort clusterSize, char volume)
        {
            // Cluster sizes must be whole multiples of 1024 bytes: 2048 passes and 1536 fails. A
            // size of 0 passes this modulo test, so the next check is what rejects it.
            if ((clusterSize % 1024) != 0)
            {
                throw new FlashFileSystemException("Cluster size should be aligned to KB boundaries");
            }

            if (clusterSize < 1024)
            {
                throw new FlashFileSystemException("Cluster size should be a minimum of 1KB!");
            }

            // Alignment here is checked against the device's erase block size rather than 1024,
            // whatever the message says. With a 4096-byte erase block the base must be a multiple
            // of 4096, because the metadata erases in CheckForReallocatableSectors start at
            // BaseAddress and advance in whole blocks.
            if ((baseAddress % flashDevice.EraseBlockSize) != 0)
            {
                throw new FlashFileSystemException("Base address should be aligned to KB boundaries");
            }

            if ((range % 1024) != 0)
            {
                throw new FlashFileSystemException("Range should be aligned to KB boundaries");
            }

            // The end of the range must also fall on an erase-block boundary, so the erase of the
            // whole range in Create or Wipe starts and ends on block boundaries.
            if (((baseAddress + range) % flashDevice.EraseBlockSize) != 0)
            {
                throw new FlashFileSystemException("File system size should be aligned to KB boundaries");
            }

            if (!char.IsLetter(volume))
            {
                throw new FlashFileSystemException("Volume should be a letter!");
            }

            // Stored upper-case because CheckValid compares the stored volume exactly and the root
            // is named from it; 'a' becomes 'A' and the root path is "A:".
            Volume = char.ToUpper(volume);

            BaseAddress = baseAddress;
            FileSystemSizeRequested = range;
            ClusterSize = clusterSize;
            _flashDevice = flashDevice;

            // Nothing is read from flash here. Items stays null until Initialise succeeds, so
            // Initialise has to be called before any path operation.
            InitialisationState = State.NotInitialised;
        }

        /// <summary>
        /// State of the file system
        /// </summary>
        public enum State
        {
            /// <summary>
            /// State of the file system before initialisation has been performed
            /// </summary>
            NotInitialised,

            /// <summary>
            /// State of the file system after file system intialisation
            /// </summary>
            Initialised,

            /// <summary>
            /// State of the file system following a failed attempt at creation
            /// </summary>
            CreateFailed,

            /// <summary>
            /// State of the file system following an unrecoverable read error
            /// </summary>
            FileSystemError,

            /// <summary>
            /// The flash device does not contain a file system
            /// </summary>
            NoFileSystem,

            /// <summary>
            /// The specified range has changed since the file system was last initialised
            /// </summary>
            ParameterChange,

            /// <summary>
            /// The flash device seems to have directory corruption
            /// </summary>
            FilingError
        };

        /// <summary>
        /// State of the file system
        /// </summary>
        public State InitialisationState { get; private set; }

        /// <summary>
        /// Scan the flash area and inialise the file system
        /// </summary>
        public enum InitialisationOptions
        {
            /// <summary>
            /// If the file system can't be detected, the file system will
            /// be initialised. Equivalent to Reinstall on a fresh file system.
            /// </summary>
            CreateIfNotDetected,
            /// <summary>
            /// Reinitialises the file system (no destructive test performed),
            /// destroying all files and directories currently on the file system
            /// </summary>
            Reinstall,
            /// <summary>
            /// Wipes and erases the flash area (if possible), destroying the
            /// effect of this file system
            /// </summary>
            Wipe
        };

        /// <summary>
        /// Initialises/detects the file system.
        /// </summary>
        /// <param name="options">Initialisation option</param>
        public void Initialise(params InitialisationOptions[] options)
        {
            // The header takes 256 bytes on flash because of the struct's explicit Size. This
            // buffer and the table offset computed below both use that size.
            byte[] headerStore = new byte[Marshal.SizeOf(typeof(FileSystemHeader))];

            // Cleared first so that a failed load leaves no stale tree behind. The root detection
            // below also needs this, because it accepts a root only while Items is still null.
            Items = null;

            // Reinstall takes precedence over the other options. Create erases the range, and its
            // own nested Initialise call loads the new volume, so nothing more is needed here than
            // setting the state.
            if (options.Contains(InitialisationOptions.Reinstall))
            {
                try
                {
                    Create();
                }
                catch
                {
                    InitialisationState = State.CreateFailed;
                    throw;
                }

                InitialisationState = State.Initialised;
                return;
            }

            // Wipe erases the whole requested range and leaves no volume loaded. Items stays null,
            // so path operations cannot be used until another Initialise succeeds.
            if (options.Contains(InitialisationOptions.Wipe))
            {
                try
                {
                    _flashDevice.BlockErase(BaseAddress, FileSystemSizeRequested);
                }
                catch
                {
                    InitialisationState = State.CreateFailed;
                    throw;
                }
                InitialisationState = State.NoFileSystem;
                return;
            }

            try
            {
                bool init = false;
                // Default path (no option, or only CreateIfNotDetected): read the existing header
                // and validate it.
                _flashDevice.BlockRead(BaseAddress, headerStore, 0, (uint)headerStore.Length);
                
                _flashHeader = RawSerialise<FileSystemHeader>(headerStore);

                try
                {
                    // CheckValid throws on wrong check patterns, an unsupported version or a
                    // different volume letter, and every one of these is treated here as "no file
                    // system".
                    _flashHeader.CheckValid(Volume);
                }
                catch (Exception ex)
                {
                    // The range is rebuilt only when CreateIfNotDetected is given. Create has
                    // already loaded the fresh volume through its nested Initialise, so setting
                    // init skips the load below.
                    if (options.Contains(InitialisationOptions.CreateIfNotDetected))
                    {
                        try
                        {
                            Create();
                        }
                        catch
                        {
                            InitialisationState = State.CreateFailed;
                            throw;
                        }
                        init = true;
                        InitialisationState = State.Initialised;
                    }
                    else
                    {
                        // Without CreateIfNotDetected the validation error is reported as the
                        // inner exception and nothing on flash is changed.
                        InitialisationState = State.NoFileSystem;
                        throw new FlashFileSystemException("Failed to load flash file system - not initialised/invalid?", ex);
                    }
                }

                // The header is valid, so each stored parameter must equal the value given to the
                // constructor. Any difference sets ParameterChange and stops without writing to
                // flash, because the cluster layout would otherwise be computed from different
                // values.
                if (!init)
                {
                    //Sanity checks
                    if (_flashHeader.Version != FileSystemHeader.ProtocolVersion)
                    {
                        InitialisationState = State.ParameterChange;
                        throw new FlashFileSystemException("Flash area protocol mismatch!");
                    }

                    if (_flashHeader.ClusterSize != ClusterSize)
                    {
                        InitialisationState = State.ParameterChange;
                        throw new FlashFileSystemException("Cluster size mismatch");
                    }

                    if (_flashHeader.BaseAddress != BaseAddress)
                    {
                        InitialisationState = State.ParameterChange;
                        throw new FlashFileSystemException("Base address mismatch");
                    }

                    if (_flashHeader.FileSystemSize != FileSystemSizeRequested)
                    {
                        InitialisationState = State.ParameterChange;
                        throw new FlashFileSystemException("File system size mismatch");
                    }

                    //Build up the filesystem
                    byte[] clusterStore = new byte[FileSystemClusters.GetSizeInFlash(NumberOfClusters)];
                    // The record table begins directly after the 256-byte header and is read in
                    // one block holding NumberOfClusters 2-byte records; 1020 clusters give a
                    // 2040-byte read.
                    _fileSystemClusters = new FileSystemClusters(NumberOfClusters, BaseAddress + (uint)headerStore.Length);

                    _flashDevice.BlockRead(_fileSystemClusters.OffsetAddress, clusterStore, 0, (uint)clusterStore.Length);

                    // Each record is decoded from its byte pair with BitConverter. The short is
                    // cast back to ushort so that values like 0xFFFF and 0xFFFE keep their meaning
                    // instead of turning negative.
                    _fileSystemClusters.Clusters = new ushort[NumberOfClusters];
                    for (ushort i = 0; i < NumberOfClusters; i++)
                    {
                        // Byte offset of record i: 2 * i.
                        int word = (int)(i * FileSystemClusters.ClusterRecordSizeBytes());
                        _fileSystemClusters.Clusters[i] = (ushort)(BitConverter.ToInt16(clusterStore, word));
                    }

                    //Build the node tree from the allocated clusters
                    foreach (var cluster in _fileSystemClusters.GetClusters())
                    {
                        // Chains are returned in ascending order of their first cluster. Only that
                        // first cluster holds an item header, and it is read here to place the
                        // entry in the tree.
                        byte[] itemStore = new byte[Marshal.SizeOf(typeof(FileSystemItemHeader))];
                        try
                        {
                            // Cluster addresses come from the header's ClusterOffset, which is
                            // erase-block aligned, and not from the position of the record table.
                            _flashDevice.BlockRead(_flashHeader.GetClusterAddress(cluster.AssociatedClusters[0]), itemStore, 0, (uint)itemStore.Length);
                        }
                        catch (Exception ex)
                        {
                            InitialisationState = State.FileSystemError;
                            throw new FlashFileSystemException("Exception reading root record", ex);
                        }

                        FileSystemItemHeader part = RawSerialise<FileSystemItemHeader>(itemStore);

                        // A ParentCluster of 0xFFFF marks the root. It is accepted only once, only
                        // at cluster 0 and only with type Root, so a second parentless entry, or
                        // one found anywhere else, is rejected as FilingError.
                        if (part.ParentCluster == 0xFFFF)
                        {
                            if (Items == null &&
                                cluster.AssociatedClusters[0] == 0 &&
                                FileSystemNode.ItemType.Root == part.Type)
                            {
                                Items = new FileSystemNode(part, cluster.AssociatedClusters[0]);
                            }
                            else
                            {
                                InitialisationState = State.FilingError;
                                throw new FlashFileSystemException("Orphan file item or malformed file system (no root node!)");
                            }
                        }
                        else
                        {
                            // A non-root entry is attached through FindParent using its stored
                            // ParentCluster. The matching node must already be in the tree; if
                            // none is found, the entry counts as an orphan and loading stops.
                            FileSystemNode parent = Items.FindParent(part.ParentCluster);
                            if (parent != null)
                            {
                                parent.AddChild(new FileSystemNode(part, cluster.AssociatedClusters[0]));
                            }
                            else
                            {
                                InitialisationState = State.FilingError;
                                throw new FlashFileSystemException("Orphan file item!");
                            }
                        }
                    }

                    // Reached only after the header checks have passed and the whole tree has been
                    // built without error.
                    InitialisationState = State.Initialised;
                }
            }
            catch (FlashFileSystemException)
            {
                // Errors already wrapped as FlashFileSystemException pass through unchanged, so
                // the state set next to them (for example ParameterChange) is not overwritten by
                // the generic handler below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an exception from a device read, is reported as
                // FileSystemError and wrapped.
                InitialisationState = State.FileSystemError;
                throw new FlashFileSystemException("Exception querying flash", ex);
            }
        }

        /// <summary>
        /// Fixed epoch for all stored timestamps; creation times are kept on flash as whole seconds
        /// after it.
        /// </summary>
        private static DateTime ReferenceDate
        {
            get { return new DateTime(2017, 9, 14); }
        }

        /// <summary>
        /// Returns the whole seconds elapsed from ReferenceDate to DateTime.Now, cast to uint; one
        /// day after the epoch gives 86400.
        /// </summary>
        private static uint GetReferenceDate(DateTime value)
        {
            return (uint)TimeSpan.FromTicks((DateTime.Now - ReferenceDate).Ticks).TotalSeconds;
        }

        /// <summary>
        /// Turns stored seconds back into a DateTime by adding them to ReferenceDate. The uint is
        /// widened to long when multiplied by TicksPerSecond, so large values do not overflow;
        /// 86400 gives the epoch plus one day.
        /// </summary>
        internal static DateTime GetDate(uint value)
        {
            return ReferenceDate + TimeSpan.FromTicks(value * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Fraction of a metadata erase block's record capacity that reclaimable cluster groups
        /// must reach before CheckForReallocatableSectors erases that block; the threshold
        /// computation there shows worked numbers.
        /// </summary>
        private double OverwriteThresholdFraction
        {
            get
            {
                return 0.1;
            }
        }

        /// <summary>
        /// Reclaims clusters freed by RemoveFSEntry. A freed cluster keeps the ErasedSector record
        /// and cannot be reused, and this method sets records back to AvailableSector only after
        /// erasing both the data and the metadata block holding those records. It finds groups of
        /// clusters that fill one erase block, contain no allocated cluster and contain at least
        /// one freed cluster. For each metadata block, once enough such groups have their records
        /// in it (or forceCleanup is set), it erases those groups and the metadata block, then
        /// rewrites the header and the remaining records.
        /// </summary>
        private void CheckForReallocatableSectors(bool forceCleanup)
        {
            // Clusters per erase block: a 4096-byte erase block with 1024-byte clusters gives 4.
            // Groups are scanned in steps of this many clusters from cluster 0, and since
            // ClusterOffset is block-aligned, each group starts on an erase-block boundary.
            uint eraseSizeClusters = _flashDevice.EraseBlockSize / _flashHeader.ClusterSize;

            List<uint> eraseableSectors = new List<uint>();
            for (uint pos = 0; pos < _fileSystemClusters.Clusters.Length; pos += eraseSizeClusters)
            {
                bool available = true;
                bool erased = false;

                // A group is considered only if its first cluster is freed or available. The inner
                // loop drops it at the first allocated cluster and requires at least one freed
                // cluster, so a group that is entirely available is skipped. With 4 per group,
                // freed-available-freed-freed qualifies, while freed-allocated-available-available
                // does not.
                if (_fileSystemClusters.IsErased(pos) || _fileSystemClusters.IsAvailable(pos))
                {
                    if(_fileSystemClusters.IsErased(pos))
                    {
                        erased = true;
                    }

                    for (uint endPos = 0; endPos < eraseSizeClusters && available; endPos++)
                    {
                        if (_fileSystemClusters.IsErased(pos + endPos))
                        {
                            erased = true;
                        }
                        else if (_fileSystemClusters.IsAllocated(pos + endPos))
                        {
                            available = false;
                        }
                    }

                    if (available && erased)
                    {
                        eraseableSectors.Add(pos);
                    }
                }
            }

            // Bytes of metadata (the 256-byte header plus 2 bytes per record), rounded up to whole
            // erase blocks. With 4096-byte blocks, 256 + 2040 = 2296 bytes needs one block, and
            // 256 + 6000 = 6256 needs two.
            int headerSize = (int)FileSystemClusters.GetSizeInFlash(NumberOfClusters) + Marshal.SizeOf(typeof(FileSystemHeader));
            uint numFlashSegments = (uint)headerSize  / _flashDevice.EraseBlockSize;
            if (((uint)headerSize % _flashDevice.EraseBlockSize) != 0)
            {
                numFlashSegments++;
            }

            // Each metadata erase block is handled on its own. It holds the records of a
            // contiguous range of clusters and is erased only when enough reclaimable groups have
            // their first record inside it.
            for (uint segmentIdx = 0; segmentIdx < numFlashSegments; segmentIdx++)
            {
                double sizeThreshold;

                List<uint> segmentsToMove = new List<uint>();

                uint segmentStart = BaseAddress + (segmentIdx * _flashDevice.EraseBlockSize);
                uint segmentEnd = BaseAddress + ((segmentIdx + 1) * _flashDevice.EraseBlockSize);

                if ((segmentEnd - segmentStart) != _flashDevice.EraseBlockSize)
                {
                    throw new FlashFileSystemException("Invalid block size!");
                }

                // The threshold is 10% of the records the block can hold, and block 0 loses the
                // 256-byte header. With 4096-byte blocks, block 0 holds (4096 - 256) / 2 = 1920
                // records, giving a threshold of 192 groups. Later blocks hold 4096 / 2 = 2048
                // records, giving 204.8, so 205 groups are needed.
                if (segmentIdx == 0)
                {
                    sizeThreshold = ((_flashDevice.EraseBlockSize - Marshal.SizeOf(typeof(FileSystemHeader))) / FileSystemClusters.ClusterRecordSizeBytes()) * OverwriteThresholdFraction;
                }
                else
                {
                    sizeThreshold = (_flashDevice.EraseBlockSize / FileSystemClusters.ClusterRecordSizeBytes()) * OverwriteThresholdFraction;
                }

                // Only the groups whose table records lie in this segment are taken.
                foreach (var sectorToMove in eraseableSectors)
                {
                    // The record address is OffsetAddress + 2 * cluster; a group starting at
                    // cluster 960 has its record at BaseAddress + 256 + 1920 = BaseAddress + 2176,
                    // which lies in block 0.
                    uint address = _fileSystemClusters.GetClusterRecordAddress(sectorToMove);
                    if (address < segmentStart || address >= segmentEnd)
                    {
                        continue;
                    }
                    segmentsToMove.Add(sectorToMove);
                }

                // Reclamation happens once the threshold is met or cleanup is forced. The data
                // blocks are erased and marked AvailableSector in memory before the metadata block
                // is erased, so the rewrite below already sees them as available.
                if (segmentsToMove.Count >= sizeThreshold || forceCleanup)
                {
                    foreach (var erasableItem in segmentsToMove)
                    {
                        try
                        {
                            // Each qualifying group covers exactly one erase block of data
                            // starting at its first cluster's address, so one BlockErase per group
                            // clears all of its clusters.
                            _flashDevice.BlockErase(_flashHeader.GetClusterAddress(erasableItem), _flashDevice.EraseBlockSize);
                        }
                        catch(Exception ex)
                        {
                            throw new FlashFileSystemException("Exception erasing flash segment", ex);
                        }

                        // Only the in-memory records change here. The flash records of these
                        // clusters are replaced only when this metadata block is erased and
                        // rewritten below.
                        for (uint sectors = 0; sectors < eraseSizeClusters; sectors++)
                        {
                            _fileSystemClusters.Clusters[erasableItem + sectors] = FileSystemClusters.AvailableSector;
                        }
                    }

                    byte[] headerBytes;

                    //We should always erase as we're moving the file system metadata
                    _flashDevice.BlockErase(segmentStart, _flashDevice.EraseBlockSize);

                    //Re-establish header
                    if (segmentIdx == 0)
                    {
                        // Block 0 starts at BaseAddress, so its erase also removed the header. The
                        // header is written back from the unchanged in-memory copy before any
                        // record is written.
                        headerBytes = RawSerialise<FileSystemHeader>(_flashHeader);
                        try
                        {
                            _flashDevice.BlockWrite(BaseAddress, headerBytes, 0, (uint)headerBytes.Length);
                        }
                        catch (Exception ex)
                        {
                            throw new FlashFileSystemException("Exception rewriting flash header", ex);
                        }
                    }

                    //Update sector table
                    var firstRecordIdx = _fileSystemClusters.GetFirstClusterRecordIdxForAddress(segmentStart);
                    // Together these bound the record indices whose addresses fall inside
                    // [segmentStart, segmentEnd). For block 0 they start at 0, because the table
                    // begins 256 bytes into the block. The end is capped at the last cluster, so
                    // 1020 clusters give 1019.
                    var lastRecordIdx = _fileSystemClusters.GetLastClusterRecordIdxForAddress(segmentEnd);

                    for (uint i = firstRecordIdx; i <= lastRecordIdx; i++)
                    {
                        // Records equal to AvailableSector are skipped, so after the erase only
                        // allocated records and freed ones from groups that were not reclaimed are
                        // programmed again.
                        if (_fileSystemClusters.Clusters[i] != FileSystemClusters.AvailableSector)
                        {
                            uint address = _fileSystemClusters.GetClusterRecordAddress(i);
                            try
                            {
                                _flashDevice.UnalignedDataWrite(address, _fileSystemClusters.Clusters[i]);
                            }
                            catch (Exception ex)
                            {
                                throw new FlashFileSystemException("Exception updating sector table", ex);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Frees the chain that starts at startCluster by setting each of its records to
        /// ErasedSector (0), in memory and on flash, and confirms every write by reading it back
        /// through DataRead. CheckForReallocatableSectors then decides whether to reclaim. Until
        /// that happens the clusters stay unusable, because ReserveFreeClusters only picks
        /// AvailableSector records. Removing the tree node is left to the caller.
        /// </summary>
        private void RemoveFSEntry(ushort startCluster)
        {
            // The chain is collected before any record changes, because GetCluster follows the
            // record values that the loop below overwrites.
            var associatedClusters = _fileSystemClusters.GetCluster(startCluster);

            for (uint i = 0; i < associatedClusters.AssociatedClusters.Length; i++)
            {
                // If a write or readback throws, the clusters before this one stay freed and the
                // rest of the chain keeps its links.
                _fileSystemClusters.Clusters[associatedClusters.AssociatedClusters[i]] = 0;

                try
                {
                    _flashDevice.UnalignedDataWrite(_fileSystemClusters.GetClusterRecordAddress(associatedClusters.AssociatedClusters[i]), _fileSystemClusters.Clusters[associatedClusters.AssociatedClusters[i]]);
                    if (_flashDevice.DataRead(_fileSystemClusters.GetClusterRecordAddress(associatedClusters.AssociatedClusters[i])) != _fileSystemClusters.Clusters[associatedClusters.AssociatedClusters[i]])
                    {
                        throw new FlashFileSystemException("Unexpected readback data!");
                    }
                }
                catch (Exception ex)
                {
                    throw new FlashFileSystemException("Exception updating flash record table", ex);
                }
            }

            CheckForReallocatableSectors(false);
        }

        /// <summary>
        /// Allocates clusters for one item, writes its 256-byte header and any content, and then
        /// links the chain in the record table. It returns the first cluster, which callers store
        /// as the node's InitialCluster and which children use as their ParentCluster. The header
        /// is passed by ref because its checksum and length fields are filled in here. File entries
        /// need content, while directories and the root must pass null and take one cluster.
        /// </summary>
        private ushort AddFSEntry(ref FileSystemItemHeader header, byte[] content = null)
        {
            uint requiredClusters = 0;
            uint totalSize = (uint)Marshal.SizeOf(typeof(FileSystemItemHeader));
            // 0xFFFF is returned only when no cluster was written; every successful path replaces
            // it with the first allocated cluster.
            ushort reservedEntry = 0xFFFF;
            uint contentOffset = 0;

            if (content != null)
            {
                if (header.Type != FileSystemNode.ItemType.File)
                {
                    throw new FlashFileSystemException("Can't add file to file header type!", new ArgumentException("Invalid header option", "header"));
                }
                // Header and content share the chain. With 1024-byte clusters and a 2000-byte
                // file, totalSize is 256 + 2000 = 2256, and 2256 / 1024 = 2 with a remainder, so 3
                // clusters are needed. An empty file still takes 1 cluster.
                totalSize += (uint)content.Length;
                requiredClusters = totalSize / ClusterSize;

                if ((totalSize % ClusterSize) != 0)
                {
                    requiredClusters++;
                }

                // The checksum is the byte sum that GetFile recomputes after reading, and
                // TotalLengthInFileSystem becomes the node's Size.
                header.CheckSum = FileSystemItemHeader.CalculateCheckSum(ref content);
                header.TotalLengthInFileSystem = (uint)content.Length;
                // LengthInThisCluster is the amount of content held in the first cluster: the 768
                // bytes left after the header in the 2000-byte example, or the whole content when
                // everything fits.
                if (totalSize > ClusterSize)
                {
                    header.LengthInThisCluster = ClusterSize - (uint)Marshal.SizeOf(typeof(FileSystemItemHeader));
                }
                else
                {
                    header.LengthInThisCluster = (uint)content.Length;
                }
            }
            else
            {
                if (header.Type == FileSystemNode.ItemType.File)
                {
                    throw new FlashFileSystemException("Null content for directory/system header", new ArgumentException("Invalid header option", "header"));
                }

                // Directories and the root carry only a header, so one cluster is enough.
                requiredClusters = 1;
            }

            ushort[] allocatedSectors;
            // ReserveFreeClusters picks the lowest-numbered available clusters without marking
            // them. Nothing is claimed until the linking loop below runs, so a write failure
            // before then leaves the record table as it was.
            if (_fileSystemClusters.ReserveFreeClusters(requiredClusters, out allocatedSectors))
            {
                for (uint i = 0; i < requiredClusters; i++)
                {
                    if (i == 0)
                    {
                        // The first cluster holds the serialised header at its start, followed by
                        // as much content as fits. In the 2000-byte example that is 768 bytes,
                        // leaving totalSize at 1232 and contentOffset at 768.
                        byte[] itemHeader = RawSerialise(header);
                        reservedEntry = allocatedSectors[i];
                        try
                        {
                            uint flashOffset = _flashHeader.GetClusterAddress(allocatedSectors[i]);

                            _flashDevice.BlockWrite(flashOffset, itemHeader, 0, (uint)itemHeader.Length);
                            totalSize -= (uint)itemHeader.Length;
                            if (totalSize > 0)
                            {
                                uint numBytes;

                                if (totalSize <= (ClusterSize - itemHeader.Length))
                                {
                                    numBytes = totalSize;
                                }
                                else
                                {
                                    numBytes = ClusterSize - (uint)itemHeader.Length;
                                }
                                flashOffset = _flashHeader.GetClusterAddress(allocatedSectors[i]) + (uint)Marshal.SizeOf(typeof(FileSystemItemHeader));
                                _flashDevice.BlockWrite(flashOffset, content, contentOffset, numBytes);
                                totalSize -= numBytes;
                                contentOffset += numBytes;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new FlashFileSystemException("Exception writing file data (and header)", ex);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Later clusters hold content only, starting at their first byte. In
                            // the example, 1024 bytes go to the second cluster (leaving totalSize
                            // 208) and 208 bytes to the third (leaving 0).
                            uint numBytes = 0;
                            uint flashOffset = _flashHeader.GetClusterAddress(allocatedSectors[i]);
                            if (totalSize <= ClusterSize)
                            {
                                numBytes = totalSize;
                            }
                            else
                            {
                                numBytes = ClusterSize;
                            }
                            _flashDevice.BlockWrite(flashOffset, content, contentOffset, numBytes);
                            totalSize -= numBytes;
                            contentOffset += numBytes;
                        }
                        catch (Exception ex)
                        {
                            throw new FlashFileSystemException("Exception writing file data", ex);
                        }
                    }
                }

                // For directories totalSize is already 0 after the header, so content, which is
                // null for them, is never dereferenced here.
                if (((totalSize != 0) && (contentOffset != content.Length)))
                {
                    throw new FlashFileSystemException("Not all data stored!");
                }

                // Records are linked only after all data has been written. Each cluster's record
                // holds the index of the next cluster, and the last one holds LastCluster, so
                // clusters 3, 4 and 7 get records 4, 7 and 0xFFFE. Each record is read back and
                // compared.
                for (uint i = 0; i < requiredClusters; i++)
                {
                    if (i == (requiredClusters - 1))
                    {
                        _fileSystemClusters.Clusters[allocatedSectors[i]] = FileSystemClusters.LastCluster;

                    }
                    else
                    {
                        _fileSystemClusters.Clusters[allocatedSectors[i]] = allocatedSectors[i + 1];
                    }

                    try
                    {
                        _flashDevice.UnalignedDataWrite(_fileSystemClusters.GetClusterRecordAddress(allocatedSectors[i]), _fileSystemClusters.Clusters[allocatedSectors[i]]);
                        if (_flashDevice.DataRead(_fileSystemClusters.GetClusterRecordAddress(allocatedSectors[i])) != _fileSystemClusters.Clusters[allocatedSectors[i]])
                        {
                            throw new FlashFileSystemException("Unexpected readback data!");
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new FlashFileSystemException("Exception updating flash record table", ex);
                    }

                }
            }
            else
            {
                throw new FlashFileSystemException("Not enough space on file system for write!");
            }

            return reservedEntry;
        }

        /// <summary>
        /// Builds an empty volume. It erases the whole range, writes a fresh header and starts an
        /// in-memory table with every cluster available. It then adds the root entry and calls
        /// Initialise without options, so the tree is loaded back from what was just written. The
        /// root lands on cluster 0 because ReserveFreeClusters takes the lowest available cluster,
        /// and loading requires the root to be there.
        /// </summary>
        private void Create()
        {
            _flashDevice.BlockErase(BaseAddress, FileSystemSizeRequested);

            // Create a new header
            _flashHeader = new FileSystemHeader(_flashDevice, ClusterSize, BaseAddress, FileSystemSizeRequested, Volume);

            byte[] headerStore = RawSerialise(_flashHeader);
            try 
            { 
                _flashDevice.BlockWrite(BaseAddress, headerStore, 0, (uint)headerStore.Length);
            }
            catch (Exception ex)
            {
                throw new FlashFileSystemException("Exception writing flash header", ex);
            }

            // The table starts right after the 256-byte header, at the same address Initialise
            // reads it from.
            _fileSystemClusters = new FileSystemClusters(NumberOfClusters, (uint)(BaseAddress + headerStore.Length));

            var root = new FileSystemItemHeader();
            root.Type = FileSystemNode.ItemType.Root;
            // The root is named after the volume with a colon, "A:", which becomes the first
            // component of every FullPath.
            root.Name = string.Format("{0}:", Volume);
            root.LengthInThisCluster = 0;
            root.TotalLengthInFileSystem = 0;
            // A ParentCluster of 0xFFFF is the marker Initialise uses to recognise the root.
            root.ParentCluster = 0xFFFF;
            root.Created = GetReferenceDate(DateTime.Now);

            if (AddFSEntry(ref root, null) != 0)
            {
                throw new FlashFileSystemException("Expected root node to be first file entry!");
            }

            // Reloading from flash rebuilds Items and sets InitialisationState; without this call
            // the tree would stay null after a Reinstall or an automatic creation.
            Initialise();
        }

        /// <summary>
        /// Gets the contents of a particular directory
        /// </summary>
        /// <param name="directory">Directory to query.</param>
        /// <param name="items">Details of files and directories in the current path.</param>
        public void GetDirectory(string directory, out List<KeyValuePair<FileSystemNode.ItemType, string>> items)
        {
            // The path is resolved as a directory, so a trailing separator is optional: "A:\logs"
            // and "A:\logs\" give the same node. Only direct children are listed, as (type, name)
            // pairs in the order they were added.
            var targetNode = Items.FindPath(directory, false);

            items = null;

            if (targetNode != null)
            {
                items = new List<KeyValuePair<FileSystemNode.ItemType, string>>();
                foreach (var dir in targetNode.Nodes)
                {
                    items.Add(new KeyValuePair<FileSystemNode.ItemType, string>(dir.Type, dir.Name));
                }
            }
            else
            {
                throw new FlashFileSystemException("Failed to find requested path");
            }
        }

        /// <summary>
        /// Creates a new directory on the file system
        /// </summary>
        /// <param name="directory">Directory to traverse to where the new directory should be created</param>
        /// <param name="newDirectory">Name of the new directory (no preceding or trailing directory separators)</param>
        public void CreateDirectory(string directory, string newDirectory)
        {
            // The duplicate check joins the parent path and the new name with a backslash and
            // matches on path alone, ignoring type, so an existing file of that name also blocks
            // the directory.
            var currentNode = Items.FindPath(directory, false);

            if (currentNode!=null)
            {
                if (Items.FindPath(directory + DirectorySeparator + newDirectory, false) == null)
                {
                    if (currentNode.Type == FileSystemNode.ItemType.Root || currentNode.Type == FileSystemNode.ItemType.Directory)
                    {
                        FileSystemItemHeader directoryEntry = new FileSystemItemHeader(FileSystemNode.ItemType.Directory);

                        // The new entry records its parent's first cluster; Initialise uses that
                        // value to reattach it on the next load.
                        directoryEntry.ParentCluster = currentNode.InitialCluster;
                        directoryEntry.Name = newDirectory;

                        ushort dirCluster = AddFSEntry(ref directoryEntry, null);

                        // The in-memory tree changes only after AddFSEntry has succeeded, so a
                        // failed write leaves the tree as it was.
                        currentNode.AddChild(new FileSystemNode(directoryEntry, dirCluster));
                    }
                    else
                    {
                        throw new FlashFileSystemException("Parent needs to be directory!");
                    }
                }
                else
                {
                    throw new FlashFileSystemException("Directory already exists!");
                }
            }
            else
            {
                throw new FlashFileSystemException("Failed to find requested path");
            }
        }

        /// <summary>
        /// Copies a file to the flash directory system
        /// </summary>
        /// <param name="targetDirectory">Directory to which traversal should be taken to before writing the file (it must already exist)</param>
        /// <param name="targetFile">File name to use on the flash file system - no preceding/trailing directory separators</param>
        /// <param name="sourceFile">File path on the local file system which contains the file content to add</param>
        public void AddFile(string targetDirectory, string targetFile, string sourceFile)
        {
            byte[] fileContent;

            try
            {
                // The whole host file is read into memory before anything is written to flash, and
                // read errors come back wrapped as FlashFileSystemException.
                fileContent = File.ReadAllBytes(sourceFile);
            }
            catch(Exception ex)
            {
                throw new FlashFileSystemException("Failed to read source file!", ex);
            }

            AddFile(targetDirectory, targetFile, fileContent);
        }

        /// <summary>
        /// Checks whether a file/directory exists
        /// </summary>
        /// <param name="path">Path to target</param>
        /// <param name="isFile">True if a file</param>
        public bool Exists(string path, bool isFile)
        {
            // isFile only selects how the path is normalised. Matching is on full path and ignores
            // item type, so a directory also matches with isFile true when it is named without a
            // trailing separator.
            return (Items.FindPath(path, isFile) != null);
        }

        /// <summary>
        /// Copies a file to the flash directory system
        /// </summary>
        /// <param name="targetDirectory">Directory to which traversal should be taken to before writing the file (it must already exist)</param>
        /// <param name="targetFile">File name to use on the flash file system - no preceding/trailing directory separators</param>
        /// <param name="fileContent">Content to add to the file system</param>
        public void AddFile(string targetDirectory, string targetFile, byte[] fileContent)
        {
            // The target directory is resolved with directory normalisation, and then the full
            // file path is checked with isFile true. That check ignores type, so a directory with
            // the same name also blocks the file. A null fileContent is rejected inside
            // AddFSEntry, because File entries need content.
            var currentNode = Items.FindPath(targetDirectory, false);

            if (currentNode != null)
            {
                if (currentNode.Type == FileSystemNode.ItemType.Root || currentNode.Type == FileSystemNode.ItemType.Directory)
                {
                    if (Items.FindPath(targetDirectory + DirectorySeparator + targetFile, true) == null)
                    {
                        FileSystemItemHeader directoryEntry = new FileSystemItemHeader(FileSystemNode.ItemType.File);

                        directoryEntry.ParentCluster = currentNode.InitialCluster;
                        directoryEntry.Name = targetFile;

                        // AddFSEntry fills the checksum and TotalLengthInFileSystem into
                        // directoryEntry, so the node has to be built from it after this call
                        // rather than before.
                        ushort fileCluster = AddFSEntry(ref directoryEntry, fileContent);

                        currentNode.AddChild(new FileSystemNode(directoryEntry, fileCluster));
                    }
                    else
                    {
                        throw new FlashFileSystemException("File at specified path already exists!");
                    }
                }
                else
                {
                    throw new FlashFileSystemException("Parent needs to be a directory!");
                }
            }
            else
            {
                throw new FlashFileSystemException("Failed to find target directory");
            }
        }

        /// <summary>
        /// Retrieves a file from the file system and writes it locally
        /// </summary>
        /// <param name="fileToRead">Path to file on file system (relative to file system volume)</param>
        /// <param name="destinationFile">File to which output should be written</param>
        public void GetFile(string fileToRead, string destinationFile)
        {
            byte[] fileContent;
            GetFile(fileToRead, out fileContent);

            try
            {
                // FileMode.Create creates the destination or truncates an existing one. The
                // content has already been fully read and checksum-verified by the other overload
                // before the host file is opened.
                using (var writer = new BinaryWriter(File.Open(destinationFile, FileMode.Create)))
                {
                    writer.Write(fileContent);
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                throw new FlashFileSystemException("Failed writing local file", ex);
            }
        }

        /// <summary>
        /// Retrieves a file from the file system
        /// </summary>
        /// <param name="fileToRead">Path to file on file system (relative to file system volume)</param>
        /// <param name="fileContent">Written contents of the source file</param>
        public void GetFile(string fileToRead, out byte[] fileContent)
        {
            // Reads the chain in order. The first cluster skips the 256-byte header, and later
            // clusters are read from their start; each read is limited to the bytes still missing.
            // A 2000-byte file with 1024-byte clusters is read as 768, 1024 and 208 bytes, and the
            // byte sum of the result must equal the stored checksum.
            var node = Items.FindPath(fileToRead, true);
            fileContent = null;

            if (node != null)
            {
                uint dataPosition = 0;
                var clusterAssociation = _fileSystemClusters.GetCluster(node.InitialCluster);
                // Size is the stored TotalLengthInFileSystem, so a zero-length file gives an empty
                // array and a single 0-byte read.
                fileContent = new byte[node.Size];

                for (ushort i = 0; i < clusterAssociation.AssociatedClusters.Length; i++)
                {
                    uint numBytes, clusterOffsetBytes;
                    if (i == 0)
                    {
                        clusterOffsetBytes = (uint)Marshal.SizeOf(typeof(FileSystemItemHeader));
                        if (node.Size > ClusterSize - clusterOffsetBytes)
                        {
                            numBytes = ClusterSize - clusterOffsetBytes;
                        }
                        else
                        {
                            numBytes = node.Size;
                        }
                    }
                    else
                    {
                        // While more than one cluster's worth is still missing, a full cluster is
                        // read; otherwise only the remainder.
                        if ((node.Size - dataPosition) > ClusterSize)
                        {
                            numBytes = ClusterSize;
                        }
                        else
                        {
                            numBytes = node.Size - dataPosition;
                        }
                        clusterOffsetBytes = 0;
                    }

                    try
                    {
                        _flashDevice.BlockRead(_flashHeader.GetClusterAddress(clusterAssociation.AssociatedClusters[i]) + clusterOffsetBytes, fileContent, dataPosition, numBytes);
                    }
                    catch(Exception ex)
                    {
                        throw new FlashFileSystemException("Exception reading root record", ex);                        
                    }
                    dataPosition += numBytes;
                }

                // This is the same byte sum that AddFSEntry stored when the file was written.
                if(FileSystemItemHeader.CalculateCheckSum(ref fileContent)!= node.CheckSum)
                {
                    throw new FlashFileSystemException("Checksum mismatch between retrieved content and originally stored data!");
                }
            }
            else
            {
                throw new FlashFileSystemException("Can't find requested file.");
            }
        }

        /// <summary>
        /// Removes a file from the file system
        /// </summary>
        /// <param name="path">Path to target file</param>
        public void RemoveFile(string path)
        {
            // The flash records are freed before the node leaves the tree, so a failure in
            // RemoveFSEntry keeps the node visible.
            var node = Items.FindPath(path, true);

            if (node != null)
            {
                switch (node.Type)
                {
                    case FileSystemNode.ItemType.Directory:
                        throw new FlashFileSystemException("Can't delete directory with RemoveFile!");
                    case FileSystemNode.ItemType.File:
                        RemoveFSEntry(node.InitialCluster);
                        node.Parent.RemoveChild(node);
                        break;
                    case FileSystemNode.ItemType.Root:
                        throw new FlashFileSystemException("Can't delete!", new ArgumentException("System files cannot be deleted!", "node.Type"));
                    default:
                        throw new FlashFileSystemException("Can't delete!", new ArgumentOutOfRangeException("Unknown file type!", "node.Type"));
                }
            }
            else
            {
                throw new FlashFileSystemException("Failed to find requested path");
            }
        }

        /// <summary>
        /// Remove a directory from the file system (if it is empty)
        /// </summary>
        /// <param name="path">Path to directory</param>
        public void RemoveDirectory(string path)
        {
            // Resolved with isFile true, so the path must be given without a trailing separator to
            // match. A directory is removed only when it has no children, and files and the root
            // are refused.
            var node = Items.FindPath(path, true);

            if (node != null)
            {
                switch (node.Type)
                {
                    case FileSystemNode.ItemType.Directory:
                        if (node.Nodes != null && node.Nodes.Count > 0)
                        {
                            throw new FlashFileSystemException("Can't delete!", new InvalidProgramException("Directory not empty"));
                        }
                        RemoveFSEntry(node.InitialCluster);
                        node.Parent.RemoveChild(node);
                        break;
                    case FileSystemNode.ItemType.File:
                        throw new FlashFileSystemException("Can't delete!", new ArgumentException("Files cannot be removed with RemoveDirectory()!", "node.Type"));
                    case FileSystemNode.ItemType.Root:
                        throw new FlashFileSystemException("Can't delete!", new ArgumentException("System files cannot be deleted!", "node.Type"));
                    default:
                        throw new FlashFileSystemException("Can't delete!", new ArgumentOutOfRangeException("Unknown file type!", "node.Type"));
                }
            }
            else
            {
                throw new FlashFileSystemException("Failed to find requested path");
            }
        }

        /// <summary>
        /// A TraverseFileSystem handler which can be passed to the visitor functions
        /// </summary>
        /// <param name="sender">Object invoking the delegate</param>
        /// <param name="obj">Item in the file system</param>
        public delegate void FileSystemNodeWalker(FlashFileSystem sender, FileSystemNode obj);

        /// <summary>
        /// Pre-order walk: the handler sees each node before its children, so a parent is always
        /// visited before its contents.
        /// </summary>
        private void TraverseFileSystem(FileSystemNodeWalker func, FileSystemNode current)
        {
            func(this, current);

            foreach (var node in current.Nodes)
            {
                TraverseFileSystem(func, node);
            }
        }

        /// <summary>
        /// Invokes a handler on the file system for each node in the file system
        /// </summary>
        /// <param name="func">Action to take on the file system items</param>
        public void TraverseFileSystem(FileSystemNodeWalker func)
        {
            // Items is null before a successful Initialise and after a Wipe, and this check
            // reports that case as an exception.
            if (Items != null)
            {
                TraverseFileSystem(func, Items);
            }
            else
            {
                throw new FlashFileSystemException("Collection is null - file system not initialised?");
            }
        }

        /// <summary>
        /// Flash file system node - either a directory/volume or an individual file
        /// </summary>
        public class FileSystemNode
        {
            /// <summary>
            /// Copies the fields of an on-flash item header. The start cluster is passed separately
            /// because the header does not store its own position. Parent is set later by AddChild.
            /// </summary>
            internal FileSystemNode(FileSystemItemHeader item, ushort initialCluster)
            {
                _nodes = new List<FileSystemNode>();
                Type = item.Type;
                Name = item.Name;

                ParentCluster = item.ParentCluster;

                // Content length only, without the 256-byte header; 0 for directories and the
                // root.
                Size = item.TotalLengthInFileSystem;

                // Stored seconds are turned back into a DateTime through GetDate.
                Created = GetDate(item.Created);
                CheckSum = item.CheckSum;
                InitialCluster = initialCluster;
            }

            /// <summary>
            /// Child items in the file system.
            /// </summary>
            public ReadOnlyCollection<FileSystemNode> Nodes { get { return new ReadOnlyCollection<FileSystemNode>(_nodes); } }

            /// <summary>
            /// Parent item in the file system
            /// </summary>
            public FileSystemNode Parent { get; set; }

            /// <summary>
            /// Item type
            /// </summary>
            public ItemType Type { get; private set; }

            /// <summary>
            /// Returns the name of the item
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// Returns the creation time of the item
            /// </summary>
            public DateTime Created { get; private set; }

            /// <summary>
            /// Size of the file
            /// </summary>
            public uint Size { get; private set; }

            /// <summary>
            /// First cluster of the item's chain. GetCluster uses it as the key for reading and
            /// removal, and it is the ParentCluster value stored by the item's children.
            /// </summary>
            internal ushort InitialCluster { get; private set; }

            /// <summary>
            /// Returns the checksum of the file
            /// </summary>
            internal uint CheckSum { get; private set; }

            /// <summary>
            /// Depth-first search used when loading. It returns this node when its start cluster
            /// equals parent. Otherwise each child in turn is returned if its own ParentCluster
            /// equals parent, or else its subtree is searched, and the first hit wins. Null means
            /// no match, which Initialise treats as an orphan.
            /// </summary>
            internal FileSystemNode FindParent(uint parent)
            {
                FileSystemNode node = null;

                if (InitialCluster == parent)
                {
                    node = this;
                }
                else
                {
                    foreach (var item in _nodes)
                    {
                        if (item.ParentCluster == parent)
                        {
                            node = item;
                            break;
                        }
                        else
                        {
                            node = item.FindParent(parent);
                            if (node != null)
                            {
                                break;
                            }
                        }
                    }
                }

                return node;
            }

            /// <summary>
            /// Parent's first cluster as stored on flash; 0xFFFF for the root.
            /// </summary>
            internal ushort ParentCluster { get; private set; }

            /// <summary>
            /// Sets the back-link that FullPath and the remove methods rely on, then appends the
            /// child, so children keep their insertion order.
            /// </summary>
            internal void AddChild(FileSystemNode item)
            {
                item.Parent = this;
                _nodes.Add(item);
            }

            /// <summary>
            /// Only the in-memory list changes; callers free the flash records first through
            /// RemoveFSEntry.
            /// </summary>
            internal void RemoveChild(FileSystemNode item)
            {
                _nodes.Remove(item);
            }

            /// <summary>
            /// Item types in the file system
            /// </summary>
            public enum ItemType : ushort
            {
                /// <summary>
                /// File
                /// </summary>
                File, 
                /// <summary>
                /// Directory
                /// </summary>
                Directory, 
                /// <summary>
                /// Root/volume
                /// </summary>
                Root 
            };

            /// <summary>
            /// Returns the path down from the root/volume
            /// </summary>
            public string FullPath
            {
                // Built by walking up the Parent links on every call: root "A:", directory "logs"
                // and file "x.bin" give "A:\logs\x.bin".
                get
                {
                    string returnPath = "";

                    if (Parent == null)
                    {
                        returnPath = Name;
                    }
                    else
                    {
                        returnPath = Parent.FullPath + DirectorySeparator + Name;
                    }

                    return returnPath;
                }
            }
            /// <summary>
            /// Children in insertion order. Nodes wraps this list read-only, so changes go through
            /// AddChild and RemoveChild.
            /// </summary>
            private List<FileSystemNode> _nodes;

            /// <summary>
            /// Depth-first search that compares the path with each node's FullPath, ignoring case;
            /// the first match in pre-order wins. With isFile false the path is first normalised as
            /// a directory. "A:\logs\" and "A:\logs" both become "A:\logs", and "A:\" and "A:" both
            /// become "A:". Normalising an already normalised path gives the same result, so the
            /// recursive calls are unaffected.
            /// </summary>
            internal FileSystemNode FindPath(string path, bool isFile)
            {
                FileSystemNode returnItem = null;

                if (!isFile)
                {
                    // An empty path fails at this index with IndexOutOfRangeException.
                    if (path[path.Length - 1] != DirectorySeparator)
                    {
                        path += DirectorySeparator;
                    }

                    // Detects a path whose only separator is the one just appended, that is a bare
                    // volume such as "A:\". For any other path, cutting at the last separator
                    // removes only the appended one.
                    if (path.Substring(0, path.IndexOf(DirectorySeparator) + 1).Equals(path))
                    {
                        path = path.Substring(0, path.IndexOf(DirectorySeparator) + 1);
                    }
                    else
                    {
                        path = path.Substring(0, path.LastIndexOf(DirectorySeparator));
                    }

                    // Only a bare volume still ends in a separator at this point; trimming it
                    // leaves "A:", the root's FullPath.
                    if (path[path.Length - 1] == DirectorySeparator)
                    {
                        path = path.Substring(0, path.Length - 1);
                    }
                }

                // Case-insensitive, so "a:\LOGS" finds the directory created as "A:\logs".
                if (path.Equals(FullPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    returnItem = this;
                }
                else
                {
                    foreach (var item in _nodes)
                    {
                        returnItem = item.FindPath(path, isFile);
                        if (returnItem != null)
                        {
                            break;
                        }
                    }
                }

                return returnItem;
            }
        }

        /// <summary>
        /// Rounds dataSize up to the next multiple of blockSize and leaves exact multiples
        /// unchanged: 2304 with 4096 gives 4096, and 8192 stays 8192.
        /// </summary>
        private static uint AlignBlock(uint dataSize, uint blockSize)
        {
            if ((dataSize % blockSize) != 0)
            {
                dataSize += blockSize - (dataSize % blockSize);
            }
            return dataSize;
        }

        /// <summary>
        /// Copies a struct into a new byte array of its marshalled size through a pinned buffer;
        /// for both explicit-layout headers that size is 256 bytes, the count written to flash.
        /// false is passed because the new buffer holds no earlier structure to release.
        /// </summary>
        private byte[] RawSerialise<T>(T serialObject)
        {
            byte[] bytes = new byte[Marshal.SizeOf(serialObject)];

            // Allocate a pinned buffer.
            GCHandle h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                // Get the address of the buffer.
                IntPtr p = h.AddrOfPinnedObject();

                // Copy the data there.
                Marshal.StructureToPtr(serialObject, p, false);
            }
            finally
            {
                // Free the buffer.
                h.Free();
            }

            return bytes;
        }

        /// <summary>
        /// Reverse of the method above: interprets the start of arrBytes as a T. The array must be
        /// at least the marshalled size of T, which the callers ensure by sizing their buffers with
        /// Marshal.SizeOf.
        /// </summary>
        private T RawSerialise<T>(byte[] arrBytes)
        {
            T structure;
            // Allocate a pinned buffer.
            GCHandle h = GCHandle.Alloc(arrBytes, GCHandleType.Pinned);
            try
            {
                // Get the address of the buffer.
                IntPtr p = h.AddrOfPinnedObject();

                // Transform the data into our structure.
                structure = (T)Marshal.PtrToStructure(p, typeof(T));
            }
            finally
            {
                // Free the buffer.
                h.Free();
            }

            return structure;
        }

        /// <summary>
        /// Application defined variable associated with the file system
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Returns the item associated with the volume
        /// </summary>
        public FileSystemNode Items { get; private set; }

        /// <summary>
        /// Returns the base address of the file system in the flash
        /// </summary>
        public uint BaseAddress { get; private set; }

        /// <summary>
        /// Size of each cluster allocation block
        /// </summary>
        public uint ClusterSize { get; private set; }

        /// <summary>
        /// Number of clusters in the volume
        /// </summary>
        public ushort NumberOfClusters { get { return (ushort)_flashHeader.NumberOfClusters; } }

        /// <summary>
        /// Size of the file system in the flash
        /// </summary>
        public uint FileSystemSize { get { return _flashHeader.FileSystemSize; } }

        /// <summary>
        /// Range given to the constructor. It is used when erasing and creating, and it is compared
        /// with the stored FileSystemSize when loading.
        /// </summary>
        private uint FileSystemSizeRequested { get; set; }
        /// <summary>
        /// Number of bytes currently unused in the file system.
        /// </summary>
        public uint FreeSpaceBytes { get { return _fileSystemClusters.FreeClusters() * _flashHeader.ClusterSize; } }

        /// <summary>
        /// Name of the volume/file system
        /// </summary>
        public char Volume { get; private set; }

        /// <summary>
        /// Date and time of volume creation
        /// </summary>
        public DateTime FileSystemCreated { get { return GetDate(_flashHeader.Created); } }

        /// <summary>
        /// Number of bytes currently in use in the file system.
        /// </summary>
        public uint UsedSpaceBytes { get { return _fileSystemClusters.UsedClusters() * _flashHeader.ClusterSize; } }

        /// <summary>
        /// Volume header stored at BaseAddress. The explicit layout fixes each field's byte offset
        /// and pads the struct to 256 bytes, which determines where the record table starts. The
        /// two check patterns at offsets 0 and 40 surround the fields, and CheckValid requires
        /// both.
        /// </summary>
        [Serializable()]
        [StructLayout(LayoutKind.Explicit, Size = 256)]
        private struct FileSystemHeader
        {
            /// <summary>
            /// Derives the layout from the range. numSectors, range / clusterSize, sizes the record
            /// area. The bytes left after the header and those records are rounded down to whole
            /// erase blocks and divided into clusters, and the cluster area starts at the next
            /// block boundary. Example: a 1048576-byte range with 1024-byte clusters and 4096-byte
            /// blocks gives numSectors 1024. 1048576 - 256 - 2048 = 1046272, which rounds down to
            /// 1044480 and gives 1020 clusters. ClusterOffset is base + 2304, aligned to base +
            /// 4096, so the clusters end exactly at base + 1048576.
            /// </summary>
            public FileSystemHeader(IBlockFlash flash, uint clusterSize, uint baseAddress, uint range, char volume)
            {
                uint numSectors = range / clusterSize;

                CheckPatternStart = MainSectorCheckPatternStart;

                Version = ProtocolVersion;
                ClusterSize = clusterSize;
                FileSystemSize = range;

                Volume = volume;

                //Calculate Max number of clusters
                NumberOfClusters = range;
                NumberOfClusters -= (uint)Marshal.SizeOf(typeof(FileSystemHeader));
                NumberOfClusters -= FileSystemClusters.ClusterRecordSizeBytes() * numSectors;

                //Align to the nearest addressable block
                if (NumberOfClusters % flash.EraseBlockSize != 0)
                {
                    NumberOfClusters -= NumberOfClusters % flash.EraseBlockSize;
                }

                BaseAddress = baseAddress;

                //Sector area starts after header which starts at baseaddress
                ClusterOffset = BaseAddress + (uint)Marshal.SizeOf(typeof(FileSystemHeader)) + (FileSystemClusters.ClusterRecordSizeBytes() * numSectors);
                ClusterOffset = AlignBlock(ClusterOffset, flash.EraseBlockSize);
                RegenerationsOfHeader = 0;

                NumberOfClusters /= ClusterSize;

                CheckPatternEnd = MainSectorCheckPatternEnd;

                Created = GetReferenceDate(DateTime.Now);
            }

            [FieldOffset(0)]
            public uint CheckPatternStart;

            [FieldOffset(4)]
            public uint Version;

            [FieldOffset(8)]
            public uint ClusterSize;

            [FieldOffset(12)]
            public uint FileSystemSize;

            [FieldOffset(16)]
            public uint NumberOfClusters;

            [FieldOffset(20)]
            public uint BaseAddress;

            [FieldOffset(24)]
            public uint ClusterOffset;

            [FieldOffset(28)]
            public uint RegenerationsOfHeader;

            [FieldOffset(32)]
            public char Volume;

            [FieldOffset(36)]
            public uint Created;

            [FieldOffset(40)]
            public uint CheckPatternEnd;

            private const uint MainSectorCheckPatternStart = 0x01290506;

            private const uint MainSectorCheckPatternEnd = 0x06052901;

            /// <summary>
            /// Written into every new header and required by Initialise, while CheckValid accepts
            /// any version from MinProtocolVersion to MaxProtocolVersion, both 1 here.
            /// </summary>
            public const uint ProtocolVersion = 1;
            private const uint MinProtocolVersion = 1;
            private const uint MaxProtocolVersion = 1;

            /// <summary>
            /// Throws on the first failing check, in this order: start pattern, end pattern,
            /// version range, volume letter.
            /// </summary>
            public void CheckValid(char expectedVolume)
            {
                if (CheckPatternStart != MainSectorCheckPatternStart)
                {
                    throw new FlashFileSystemException("Flash area check pattern mismatch - no FS initialised?");
                }
                if (CheckPatternEnd != MainSectorCheckPatternEnd)
                {
                    throw new FlashFileSystemException("Flash area check pattern mismatch - no FS initialised?");
                }
                if (Version < MinProtocolVersion || Version > MaxProtocolVersion)
                {
                    throw new FlashFileSystemException("Flash area protocol version unknown/unsupported!");
                }
                if (Volume != expectedVolume)
                {
                    throw new FlashFileSystemException("Volume not present in flash");
                }
            }

            /// <summary>
            /// Absolute flash address of a cluster's first byte; with ClusterOffset at base + 4096
            /// and 1024-byte clusters, cluster 3 is at base + 7168.
            /// </summary>
            public uint GetClusterAddress(uint cluster)
            {
                return ClusterOffset + (cluster*ClusterSize);
            }
        }

        /// <summary>
        /// Header at the start of each item's first cluster, padded to 256 bytes by the explicit
        /// layout. Name occupies bytes 8 to 71, and ParentCluster links the item to its parent's
        /// first cluster.
        /// </summary>
        [Serializable()]
        [StructLayout(LayoutKind.Explicit, Size = 256)]
        internal struct FileSystemItemHeader
        {
            [FieldOffset(0)]
            public uint ItemHeader;

            [FieldOffset(4)]
            public FileSystemNode.ItemType Type;

            [FieldOffset(8)]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Name;

            [FieldOffset(72)]
            public ushort ParentCluster;

            [FieldOffset(76)]
            public uint Created;

            [FieldOffset(80)]
            public uint TotalLengthInFileSystem;

            [FieldOffset(84)]
            public uint LengthInThisCluster;

            [FieldOffset(88)]
            public uint CheckSum;

            [FieldOffset(92)] 
            public uint ItemTrailer;

            private const uint HeaderPatternStart = 0x30080506;
            private const uint HeaderPatternEnd = 0x06053008;

            /// <summary>
            /// Sets the start and end marker patterns and leaves the parent at 0xFFFF. Callers must
            /// set ParentCluster and Name before AddFSEntry, otherwise loading would meet a second
            /// parentless entry and stop with FilingError.
            /// </summary>
            internal FileSystemItemHeader(FileSystemNode.ItemType type)
            {
                ItemHeader = HeaderPatternStart;

                Type = type;

                Name = "";

                ParentCluster = 0xFFFF;
                Created = 0;
                TotalLengthInFileSystem = 0;
                LengthInThisCluster = 0;
                CheckSum = 0;
                ItemTrailer = HeaderPatternEnd;
            }

            /// <summary>
            /// Plain 32-bit sum of all bytes: {1, 2, 255} gives 258. Byte order does not change the
            /// result, and an empty array gives 0.
            /// </summary>
            public static uint CalculateCheckSum(ref byte[] data)
            {
                UInt32 checkSum = 0;

                foreach (var item in data)
                {
                    checkSum += item;
                }

                return checkSum;
            }
        };

        /// <summary>
        /// In-memory record table together with its flash address. Each record is a ushort:
        /// AvailableSector (0xFFFF) means free, ErasedSector (0) means freed but not yet reclaimed,
        /// and LastCluster (0xFFFE) ends a chain. Any other value is the index of the next cluster.
        /// Because 0 means freed, cluster 0 can only ever start a chain; the root sits there as a
        /// one-cluster chain.
        /// </summary>
        private struct FileSystemClusters
        {
            [NonSerialized]
            public const ushort ErasedSector = 0;
            [NonSerialized]
            public const ushort AvailableSector = 0xffff;
            [NonSerialized]
            private const ushort MinUserSectors = 1;
            [NonSerialized]
            public const ushort LastCluster = 0xFFFE;

            public ushort[] Clusters;

            public uint OffsetAddress
            {
                readonly get { return offsetAddress; }
                private set { offsetAddress = value; }
            }

            private uint offsetAddress;
            [NonSerialized]
            private const ushort MaxUserSectors = 0xFFFD;

            /// <summary>
            /// Every cluster starts as AvailableSector, and OffsetAddress is the flash address of
            /// record 0.
            /// </summary>
            public FileSystemClusters(uint numClusters, uint offsetAddress)
            {
                Clusters = new ushort[numClusters];
                for (uint loop = 0; loop < Clusters.Length; loop++)
                {
                    Clusters[loop] = AvailableSector;
                }

                OffsetAddress = offsetAddress;
            }

            public bool IsLastCluster(uint cluster)
            {
                return Clusters[cluster] == LastCluster;
            }
            
            /// <summary>
            /// LastCluster and next-index values count as allocated, that is 1 to 0xFFFE; 0 and
            /// 0xFFFF do not.
            /// </summary>
            public bool IsAllocated(uint cluster)
            {
                return (Clusters[cluster] >= MinUserSectors) && (Clusters[cluster] <= LastCluster);
            }

            public bool IsAvailable(uint cluster)
            {
                return Clusters[cluster] == AvailableSector;
            }

            public bool IsErased(uint cluster)
            {
                return Clusters[cluster] == ErasedSector;
            }

            public static uint GetSizeInFlash(uint numClusters)
            {
                return ClusterRecordSizeBytes() * numClusters;
            }

            public static uint ClusterRecordSizeBytes()
            {
                return 2;
            }

            /// <summary>
            /// Flash address of a cluster's 2-byte record: with OffsetAddress at base + 256,
            /// cluster 10 is at base + 276. Indices past the table throw.
            /// </summary>
            public uint GetClusterRecordAddress(uint cluster)
            {
                if (cluster >= Clusters.Length)
                {
                    throw new FlashFileSystemException("Specified cluster is out of range!");
                }

                return OffsetAddress + (FileSystemClusters.ClusterRecordSizeBytes() * cluster);
            }

            /// <summary>
            /// Lowest index whose record address is at or after sectorStart, found by a linear
            /// scan; throws if every record lies before it.
            /// </summary>
            public uint GetFirstClusterRecordIdxForAddress(uint sectorStart)
            {
                bool done = false;
                uint retVal = uint.MaxValue;
                for (uint i = 0; ((i < Clusters.Length) && (done == false)); i++)
                {
                    if (GetClusterRecordAddress(i) >= sectorStart)
                    {
                        done = true;
                        retVal = i;
                    }
                }

                if (done == false)
                {
                    throw new FlashFileSystemException("No clusters in range!");
                }

                return retVal;
            }

            /// <summary>
            /// Highest index whose record address is before sectorEnd, found by scanning down. With
            /// the header taking 256 bytes of a 4096-byte block 0, indices up to 1919 fit there,
            /// capped at the last cluster.
            /// </summary>
            public uint GetLastClusterRecordIdxForAddress(uint sectorEnd)
            {
                bool done = false;
                uint retVal = uint.MaxValue;
                for (int i = Clusters.Length - 1; ((i >= 0) && (done == false)); i--)
                {
                    if (GetClusterRecordAddress((uint)i) < sectorEnd)
                    {
                        done = true;
                        retVal = (uint)i;
                    }
                }

                if (done == false)
                {
                    throw new FlashFileSystemException("No clusters in range!");
                }

                return retVal;
            }

            /// <summary>
            /// Counts every record that is not AvailableSector, so freed clusters still waiting for
            /// reclamation count as used; UsedSpaceBytes multiplies this count by the cluster size.
            /// </summary>
            public ushort UsedClusters()
            {
                ushort sum = 0;

                foreach (var item in Clusters)
                {
                    if (item != AvailableSector)
                    {
                        sum++;
                    }
                }

                return sum;
            }

            /// <summary>
            /// Picks the lowest-indexed AvailableSector clusters in ascending order without marking
            /// them. Freed clusters are never picked. Returns false with allocatedClusters null
            /// when fewer clusters are free than required, and requesting 0 returns true with an
            /// empty array.
            /// </summary>
            public bool ReserveFreeClusters(uint requiredClusters, out ushort[] allocatedClusters)
            {
                bool success = false;
                ushort foundSectors = 0;

                allocatedClusters = null;

                if (FreeClusters() >= requiredClusters)
                {
                    allocatedClusters = new ushort[requiredClusters];

                    for (ushort idx = 0; ((idx < Clusters.Length) && (foundSectors < requiredClusters)); idx++)
                    {
                        if (Clusters[idx] == AvailableSector)
                        {
                            allocatedClusters[foundSectors++] = idx;
                        }
                    }

                    if (foundSectors != requiredClusters)
                    {
                        throw new FlashFileSystemException("Can't find enough available blocks!");
                    }

                    success = true;
                }

                return success;
            }

            /// <summary>
            /// Counts AvailableSector records only; FreeSpaceBytes multiplies this count by the
            /// cluster size.
            /// </summary>
            public ushort FreeClusters()
            {
                ushort sum = 0;

                foreach (var item in Clusters)
                {
                    if (item == AvailableSector)
                    {
                        sum++;
                    }
                }

                return sum;
            }

            internal ClusterBlock GetCluster(ushort startIdx)
            {
                ushort nextIdx;

                return GetCluster(startIdx, out nextIdx);
            }

            /// <summary>
            /// Follows a chain from startIdx. A LastCluster record ends it at once; otherwise each
            /// record value is the next index until LastCluster is reached. Records [5]=6, [6]=9
            /// and [9]=0xFFFE give 5, 6, 9. nextIdx then moves to the first index after startIdx
            /// that is not in the chain, 7 in this example, and GetClusters continues scanning from
            /// there.
            /// </summary>
            internal ClusterBlock GetCluster(ushort startIdx, out ushort nextIdx)
            {
                bool isValid = true;
                ClusterBlock retVal = new ClusterBlock();

                nextIdx = startIdx;

                if ((nextIdx < 0) || (nextIdx >= Clusters.Length))
                {
                    throw new FlashFileSystemException("Cluster index out of range!");
                }

                // Free or freed clusters cannot start a chain, so such an index makes this method
                // throw.
                if (Clusters[nextIdx] == FileSystemClusters.AvailableSector ||
                    Clusters[nextIdx] == FileSystemClusters.ErasedSector)
                {
                    throw new FlashFileSystemException("Expected block to be allocated and in use!");
                }
                 
                if (Clusters[nextIdx] == LastCluster)
                {
                    retVal.AssociatedClusters = new ushort[] {nextIdx};
                }
                else
                {
                    bool connectionFound = false;
                    List<UInt16> associatedClusters = new List<ushort>();
                    ushort pos = Clusters[startIdx];

                    associatedClusters.Add(startIdx);
                    do
                    {
                        if (pos == LastCluster)
                        {
                            connectionFound = true;
                        }
                        else
                        {
                            associatedClusters.Add(pos);
                            pos = Clusters[pos];
                        }

                    } while (!connectionFound);

                    retVal.AssociatedClusters = associatedClusters.ToArray();
                }

                do
                {
                    isValid = false;
                    nextIdx++;
                    if (retVal.AssociatedClusters.Contains(nextIdx))
                    {
                        isValid = true;
                    }
                } while (isValid);

                return retVal;
            }

            /// <summary>
            /// Scans the table from cluster 0 and returns one ClusterBlock for each chain start
            /// found at a record that is neither free nor freed. GetCluster lets the scan skip the
            /// clusters directly after each start that belong to the same chain. Results come in
            /// ascending order of start index, which Initialise depends on to meet the root at
            /// cluster 0 first.
            /// </summary>
            internal ClusterBlock[] GetClusters()
            {
                List<ClusterBlock> retVal = new List<ClusterBlock>();
                ushort nextIdx = 0;
                while (nextIdx < Clusters.Length)
                {
                    if (Clusters[nextIdx] != FileSystemClusters.AvailableSector &&
                        Clusters[nextIdx] != FileSystemClusters.ErasedSector)
                    {
                        retVal.Add(GetCluster(nextIdx, out nextIdx));
                    }
                    else
                    {
                        nextIdx++;
                    }
                }

                return retVal.ToArray();
            }

            /// <summary>
            /// Cluster indices of one chain in chain order; element 0 holds the item header.
            /// </summary>
            internal struct ClusterBlock
            {
                public ushort[] AssociatedClusters;
            };
        };

    }
}
