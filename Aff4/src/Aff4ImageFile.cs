/*
 * Exposes an AFF4 container as a sector-addressed disk image and as a cluster space whose clusters
 * are single sectors. Construction opens the container through Aff4Adapter when the file exists.
 * Otherwise the adapter stays null until Initialize creates a new container from the source disk's
 * details. Sector reads and writes become byte lengths and offsets on the adapter.
 * CloseSpaceHandle and ReinitializeFileSpace drop the adapter and reopen it from the current path,
 * and every I/O call first checks that an adapter is present.
 */
using ATADevices;
using ATADevices.EWFImageFile.Exceptions;
using ATADevices.Ethernet;
using ATADevices.ImageFile;
using ATADevices.ImageFileOnSource;
using Common;
using Microsoft.Win32.SafeHandles;

namespace Aff4
{
    public class Aff4ImageFile : ImageFileBase, IClusterSpace
    {
        public const string AFF4_EXTENSION = ".aff4";

        /// <summary>
        /// Null means no container is open: the file did not exist yet, or the handle was closed;
        /// IsFileOpened and SanityChecks both rely on this.
        /// </summary>
        private Aff4Adapter? __File;
        private readonly string __VolumeName;
        private readonly object __CloseLock = new object();
        private string __ExaminerName;
        private string __EvidenceNumber;

        public Aff4ImageFile(string filePath, bool isFileMissing = false)
            : this(filePath, Path.GetFileNameWithoutExtension(filePath), isFileMissing)
        {
        }

        private Aff4ImageFile(string filePath, string volumeName, bool isFileMissing = false)
            : base(new ImageFileChannel(filePath))
        {
            __FilePath = filePath;
            __File = null;
            __VolumeName = volumeName;

            // Only true when the caller flagged the file as missing and it really is absent on
            // disk.
            IsMissing = isFileMissing && !File.Exists(filePath);

            // A missing file is not an error here; the container is created later by Initialize.
            if (File.Exists(filePath))
            {
                try
                {
                    __File = Aff4Adapter.OpenExisting(filePath);
                }
                catch
                {
                    // Marks the image unusable before rethrowing, so the caller sees both the
                    // exception and a false IsInitialized.
                    IsInitialized = false;
                    throw;
                }
            }

            ApplyAttributes();
        }

        public static string InterfaceType(ATADisk sourceDisk)
        {
            string result = "";

            // The first matching case wins, so a DSEthernetDisk with several flags set reports the
            // earliest one in SATA, IDE, SAS, PCI, USB order, and falls back to "Disk" when none
            // is set.
            switch (sourceDisk)
            {
                case ImageFileOnSource _:
                    result = "File";
                    break;
                case ImageFileBase:
                    result = "File";
                    break;
                case DSEthernetDisk { IsSATA: true }:
                    result = "SATA";
                    break;
                case DSEthernetDisk { IsIDE: true }:
                    result = "IDE";
                    break;
                case DSEthernetDisk { IsSasDevice: true }:
                    result = "SAS";
                    break;
                case DSEthernetDisk { IsPciDevice: true }:
                    result = "PCI";
                    break;
                case DSEthernetDisk { IsUsbDevice: true }:
                    result = "USB";
                    break;
                case DSEthernetDisk _:
                    result = "Disk";
                    break;
                default:
                    result = "Unknown";
                    break;
            }

            return result;
        }

        public Aff4ImageStreamHashes ImageStreamHashes
        {
            // The getter returns the hashes read when the container was opened, or an instance
            // whose hash strings are all empty when none is open. The setter passes the hashes to
            // the native container and does nothing without one.
            get => __File?.Hashes ?? new Aff4ImageStreamHashes();
            set => __File?.SetImageStreamHashes(value);
        }

        public static string DiskName(ATADisk sourceDisk)
        {
            return sourceDisk.ModelFirmwareSerial;
        }

        public void Initialize(ATADisk sourceDisk, string caseId, string description)
        {
            Check.Requires(sourceDisk != null, "sourceDisk");

            // A container that is already open keeps its stored metadata; Initialize never
            // overwrites it.
            if (__File != null)
            {
                return;
            }

            // Examiner name and evidence number come from this object's properties, so set them
            // before calling. The case id, description and disk strings are length-checked during
            // creation and throw Aff4MetadataTooLongException if too long.
            var metadata = new Aff4Metadata(EvidenceNumber, ExaminerName, caseId, description, sourceDisk.Model,
                sourceDisk.Serial, InterfaceType(sourceDisk), DiskName(sourceDisk), (int)sourceDisk.SectorSize,
                (long)sourceDisk.SectorCount, CompressionLevel);

            __File = Aff4Adapter.CreateNew(__FilePath, metadata);
        }

        private void ApplyAttributes()
        {
            // Set even when no container exists yet, because a new image is still valid before
            // Initialize creates its container.
            IsInitialized = true;

            if (__File == null)
            {
                return;
            }

            // Copies the container's stored values back into the properties, so a reopened image
            // reports what was written at creation.
            CompressionLevel = (Aff4CompressionLevel)__File.Metadata.CompressionLevel;
            ExaminerName = __File.Metadata.ExaminerName;
            EvidenceNumber = __File.Metadata.EvidenceNumber;
        }

        #region concrete implementation

        /// <summary>
        /// The container's byte size divided by the standard sector size, with any remainder
        /// dropped; it is 0 when no container is open.
        /// </summary>
        public override ulong SectorCount => (__File?.Size ?? 0) / CommonConstants.BYTES_PER_STANDARD_SECTOR;
        public override IClusterSpace Space => this;
        public override void ChangeExtension() => __FilePath = Path.ChangeExtension(__FilePath, AFF4_EXTENSION);
        public override bool IsFileOpened => __File is not null;
        /// <summary>
        /// AFF4 images here are never sliced or sparse, so these report fixed values and ignore
        /// assignments.
        /// </summary>
        public override bool IsFileSliced
        {
            get => false;
            set { }
        }

        public override bool IsFileSparse
        {
            get => false;
            set { }
        }

        public override long SliceSize
        {
            get => 0;
            set { }
        }

        #endregion

        /// <summary>
        /// Gets or sets the Examiner Name
        /// </summary>
        /// <value></value>
        public string ExaminerName
        {
            get => __ExaminerName;
            set
            {
                // Truncates rather than throws, so a long examiner name cannot make Initialize
                // fail the metadata length check.
                if (value.Length > Aff4Metadata.MAX_EXAMINER_NAME)
                {
                    value = value.Substring(0, Aff4Metadata.MAX_EXAMINER_NAME);
                }

                __ExaminerName = value;
            }
        }

        /// <summary>
        /// Gets or sets the Evidence Number.
        /// </summary>
        /// <value>The evidence number.</value>
        public string EvidenceNumber
        {
            get => __EvidenceNumber;
            set
            {
                // Truncated to the same limit the metadata check enforces, for the same reason as
                // ExaminerName.
                if (value.Length > Aff4Metadata.MAX_EVIDENCE_NUMBER)
                {
                    value = value.Substring(0, Aff4Metadata.MAX_EVIDENCE_NUMBER);
                }

                __EvidenceNumber = value;
            }
        }

        public Aff4CompressionLevel CompressionLevel { get; set; }

        #region write

        public override DiskResult WriteSectors(long startSector, int sectorsCount, Segment buffer,
            int timeoutMs, IOMode iomode = IOMode.ePIO)
        {
            SanityChecks(sectorsCount, startSector, buffer, false);
            try
            {
                // Converts sectors to bytes. With a SectorSize of 512, startSector 10 and
                // sectorsCount 4 give length 2048 at offset 5120. Any exception, including a short
                // native write, becomes drFAILURE.
                __File.Write(buffer, sectorsCount * SectorSize, startSector * SectorSize);
                return DiskResult.drOK;
            }
            catch
            {
            }

            return DiskResult.drFAILURE;
        }

        public DiskResult WriteGap(long startSector, int sectorsCount)
        {
            SanityChecks(sectorsCount, startSector);
            try
            {
                // Records a gap of the given sector range in the container without supplying data,
                // using the same sector-to-byte conversion as WriteSectors.
                __File.WriteGap(sectorsCount * SectorSize, startSector * SectorSize);
            }
            catch
            {
                return DiskResult.drFAILURE;
            }

            return DiskResult.drOK;
        }

        #endregion

        #region Read

        public override DiskResult ReadSectors(long startSector, int sectorsCount, Segment buffer,
            int timeout, IOMode ioMode = IOMode.ePIO, bool useReadLong = false)
        {
            SanityChecks(sectorsCount, startSector, buffer, true);

            try
            {
                // Any exception from the native read becomes drFAILURE instead of propagating.
                __File.Read(buffer, sectorsCount * SectorSize, startSector * SectorSize);
                return DiskResult.drOK;
            }
            catch (Exception)
            {
            }

            return DiskResult.drFAILURE;
        }

        #endregion

        #region write clusters

        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            DiskResult result = DiskResult.drOK;
            // Because ClusterSize equals SectorSize, cluster numbers and counts are passed through
            // unchanged as sector numbers and counts. A failure becomes a SpaceIOException
            // carrying the DiskResult code.
            if ((result = ReadSectors((long)startCluster, (int)clusterCount, destination,
                    timeout: 0, IOMode.ePIO)) != DiskResult.drOK)
            {
                throw new SpaceIOException(startCluster, clusterCount, (int)result);
            }
        }

        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            DiskResult result = DiskResult.drOK;

            if ((result = WriteSectors((long)startCluster, (int)clusterCount, dataToWrite,
                    timeoutMs: 0, iomode: IOMode.ePIO)) != DiskResult.drOK)
            {
                throw new SpaceIOException(startCluster, clusterCount, (int)result);
            }
        }

        public long GetAbsoluteSector(long relativeSector)
        {
            // Sectors are already absolute in an image file, so the mapping is the identity.
            return relativeSector;
        }

        #endregion

        private void SanityChecks(long sectorsCount, long startSector, Segment buffer, bool read)
        {
            if (read && sectorsCount > buffer.Size)
            {
                throw new ArgumentException("Buffer too small to receive requested sectors");
            }

            SanityChecks(sectorsCount, startSector);
        }

        private void SanityChecks(long sectorsCount, long startSector)
        {
            if (__File == null)
            {
                throw new ObjectDisposedException("AFF4 file has been already closed.");
            }

            // Zero or negative counts are rejected before any byte length is computed.
            if (sectorsCount < 1)
            {
                throw new ArgumentException("sectorsCount < 1");
            }

            if (startSector < 0)
            {
                throw new ArgumentException("startSector < 0");
            }
        }

        public override bool IsInvalidDueToLackOfSpace { get; set; }

        public override void CloseSpaceHandle()
        {
            // A quick check without the lock; the check is repeated under the lock so concurrent
            // callers dispose the adapter only once.
            if (__File == null)
            {
                return;
            }

            lock (__CloseLock)
            {
                if (__File == null)
                {
                    return;
                }

                try
                {
                    __File.Dispose();
                }
                finally
                {
                    // Cleared even if Dispose throws, so a later close or reopen never reuses a
                    // half-closed adapter.
                    __File = null;
                }
            }
        }

        public override bool ReinitializeFileSpace()
        {
            try
            {
                // Closes any open adapter and reopens from __FilePath, which ChangeExtension may
                // have changed. Any failure leaves IsInitialized false, and that is the value
                // returned.
                CloseSpaceHandle();
                __File = Aff4Adapter.OpenExisting(__FilePath);

                ApplyAttributes();
            }
            catch
            {
                IsInitialized = false;
            }

            return IsInitialized;
        }

        public override string ToString()
        {
            return string.Format(
                "\nAFF4 file. Full File Name: {0}, VolumeName: {1}; \nData Size: {2:N0} sectors;",
                __FilePath,
                __VolumeName,
                SectorCount);
        }

        #region IClusterSpace interface

        /// <summary>
        /// One cluster is one sector, so cluster counts match SectorCount.
        /// </summary>
        public uint ClusterSize => SectorSize;
        public ulong ClusterCount => SectorCount;

        #endregion
    }
}
