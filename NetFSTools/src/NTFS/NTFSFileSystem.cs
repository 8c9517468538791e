using System;
using Common;
using NetFSTools.Space;
using System.Text;
using System.Collections.Generic;

namespace NetFSTools.NTFS
    {
    /// <summary>
    /// NTFS (New Technology File System) class.
    /// </summary>
    public class NtfsFileSystem:IFileSystemWithBitmap
        {

        /// <summary>
        /// Creates a new instance of NTFS file system wrapper, to be used in data recovery class system.
        /// </summary>
        /// <param name="diskSpace">Cluster space including everything.</param>
        /// <param name="startSector">NTFS volume starting sector.</param>
        /// <param name="sectorCount">NTFS volume length in sectors.</param>
        /// <param name="mbrOrGptLabel">Partition label (if volume label is not available).</param>
        /// <exception cref="NTFSException">Something went bad (as usual).</exception>
        public NtfsFileSystem(IClusterSpace diskSpace,ulong startSector,ulong sectorCount,string mbrOrGptLabel)
            {
            // All reads below go through this bounded view, so cluster 0 is the volume's first
            // sector rather than the disk's.
            BoundedClusterSpace cSpace=new BoundedClusterSpace(diskSpace,startSector,sectorCount);
            Segment data=new Segment(cSpace.ClusterSize);
            //read boot (1st cluster) sector.
            cSpace.ReadClusters(0,1,data);
            // A cluster of the bounded space is one sector here, so on 4096-byte-sector media the
            // read returns 4096 bytes; only the first 512 are passed on as the boot sector.
            if (data.Size>512)
                {//limit to 512 bytes... boot sector is in this bound
                data=data.Slice(0,512);
                }
            //initialize FS infrastructure.
            Init(cSpace,startSector,sectorCount,data);
            // The label from $Volume, set in Init, takes priority. The MBR or GPT label is used
            // only when the volume name is empty and a non-empty fallback was given.
            if (String.IsNullOrEmpty(__PartitionLabel) && !String.IsNullOrEmpty(mbrOrGptLabel))
                {
                __PartitionLabel=mbrOrGptLabel;
                }

            // Created after Init so the instance it receives already has its space, MFT and bitmap
            // set.
            OccupiedSpace=new PartitionBitmapSpace(this);

            }


        /// <summary>
        /// Creates a new instance of NTFS (NewTechnology File System) file system wrapper.
        /// </summary>
        /// <param name="diskSpace">Space of the partition (including everything after position 0).</param>
        /// <param name="startSector">NTFS volume starting sector in data recovery scan space.</param>
        /// <param name="sectorCount">NTFS volume length in sectors.</param>
        /// <param name="customBootSector">Custom boot sector segment (none in partition)</param>
        /// <exception cref="NTFSException">Something went bad (as usual).</exception>
        public NtfsFileSystem(IClusterSpace diskSpace,ulong startSector, ulong sectorCount,Segment customBootSector)
            {
            // Unlike the other constructor, the boot sector comes from the caller and is used at
            // whatever size it has, and there is no label fallback.
            Init(new BoundedClusterSpace(diskSpace,startSector,sectorCount),startSector,sectorCount,customBootSector);
            OccupiedSpace=new PartitionBitmapSpace(this);

            }

        private void Init(IClusterSpace boundedSpace,ulong startSector,ulong sectorCount,Segment customBootSector)
            {
            // __Space must be set before Cached is assigned, because the Cached setter wraps the
            // current __Space.
            __Space=boundedSpace;
            Cached=true;
            this.StartSector=startSector;
            this.SectorCount=sectorCount;            
            NTFSBootSector bootSector=new NTFSBootSector(customBootSector);           
            this.BootSector=bootSector;
            // Built after caching is switched on, so cluster reads through Space go through the
            // cache. For example, with 8 sectors per cluster, cluster n covers sectors 8n to 8n+7
            // of the bounded space.
            this.Space=new ClusterMultiplier(__Space,bootSector.SectorsPerCluster);


            //get MFT
            //$LogFile = 2, $MFT        = 0, $MFTMirr    = 1

            MFT=new NtfsMft(this.Space,bootSector.MFTRecordSize, bootSector.MFTlcn, bootSector.MFTMirrLcn, boundedSpace.ClusterSize,false);

            //root directory record
            Root=new NTFSDirectory(bootSector.IndexRecordSize,this.SectorSize);
            // MFT record 5 is the NTFS root directory.
            NtfsFileEntry dirEntry=MFT.ReadMftEntry(5UL);
            Root.Initialize(dirEntry,this.Space,MFT);

            // Built from the same record 5 as Root; the difference is only in the filtering done
            // by NTFSSystemDirectory when it enumerates.
            __SystemDirectory=new NTFSSystemDirectory(bootSector.IndexRecordSize,this.SectorSize);
            __SystemDirectory.Initialize(MFT.ReadMftEntry(5UL),this.Space,MFT);




            //read volume name from $Volume file
            NtfsFileEntry volEntry=MFT.ReadMftEntry(3UL);
            // Record 3 is $Volume; it is read as an ordinary file only to get its volume name.
            NtfsFile volumeFile=new NtfsFile();
            volumeFile.Initialize(volEntry,this.Space,MFT);
            __PartitionLabel=volumeFile.VolumeName;

            Bitmap=new NtfsBitmap(this);

            
            //set default encoding
            Encoding=System.Text.Encoding.Unicode;
            // Keeps the initial encoding, so callers can get back to it after setting Encoding to
            // something else.
            DefaultEncoding=Encoding;
            }


        #region IFileSystem implmentation

        /// <summary>
        /// Gets / sets file system cache status.
        /// </summary>
        public bool Cached
            {
            get
                {
                return __Space is CachedSpace;
                }
            set
                {
                // Caching is added once; setting true again does not stack a second cache layer. A
                // false value leaves the space as it is.
                if (value && !(__Space is CachedSpace)) //cache ON
                    {
                    __Space=new CachedSpace(__Space,7,128);
                    }
                }
            }


        /// <summary>
        /// Gets FS boot sector.
        /// </summary>
        public NTFSBootSector BootSector { get; private set; }


        /// <summary>
        /// Gets the number of hits in cached file system blocks.
        /// </summary>
        /// <remarks>
        /// A hit is successful read from disk due to access records.
        /// Some hits would not be counted as such (minor hits) because data is comming from
        /// a cache neighbouring access.
        /// </remarks>
        public ulong CacheHits
            {
            get
                {
                if (!Cached)
                    {
                    return 0UL;
                    }
                // The cast cannot fail here, because Cached just confirmed that __Space is a
                // CachedSpace.
                return (__Space as CachedSpace).CacheHits;
                }
            }

        /// <summary>
        /// Gets the number of miss in cached file system blocks.
        /// </summary>
        /// <remarks>
        /// A miss is a cache miss that might follow a minor cache hit.
        /// It is the result of access to an uncached (and not available in cache)
        /// cluster.
        /// </remarks>
        public ulong CacheMiss
            {
            get
                {
                if (!Cached)
                    {
                    return 0UL;
                    }
                return (__Space as CachedSpace).CacheMiss;
                }
            }



        /// <summary>
        /// Gets file system sector size in bytes.
        /// </summary>
        public uint SectorSize
            {
            get
                {
                // This is the cluster size of the underlying space, taken before the
                // ClusterMultiplier, so it is one disk sector and not one NTFS cluster.
                return __Space.ClusterSize;
                }
            }


        /// <summary>
        /// Gets the MFT file.
        /// </summary>
        public NtfsMft MFT { get; private set; }


        /// <summary>
        /// Gets whether this FS supports hard-links or not.
        /// </summary>
        public bool HardLinksSupported
            {
            get
                {
                return true;
                }
            }
        /// <summary>
        /// Gets partition occupied space.
        /// </summary>
        public IPartitionOccupiedSpace OccupiedSpace { get; }

        /// <summary>
        /// Gets current file system bitmap.
        /// </summary>
        public IFileSystemBitmap Bitmap { get; private set; }


        /// <summary>
        /// Gets whether current file system is encrypted or not.
        /// </summary>
        public bool IsEncrypted
            {
            get
                {

                return false;
                }
            }

        /// <summary>
        /// Gets FS space unlock status.
        /// </summary>
        public bool IsUnlocked
            {
            get
                {
                return true;
                }
            }



        /// <summary>
        /// Gets the root directory.
        /// </summary>
        public NTFSDirectory Root { get; private set; }




        /// <summary>
        /// Gets the volume first cluster sector.
        /// </summary>
        public ulong FirstClusterSector
            {
            get
                {
                // Cluster numbering starts at the volume's first sector, so no offset applies.
                return 0;
                }
            }


        /// <summary>
        /// Gets the default root directory of the file system.
        /// </summary>
        public IFSDirectory RootDirectory { get { return Root; } }

        /// <summary>
        /// Gets the system directory of file system.
        /// </summary>
        public IFSDirectory SystemDirectory { get { return __SystemDirectory; } }


        /// <summary>
        /// Verifies volume according to given verification level.
        /// </summary>
        /// <param name="level">Level of verification to be applied.</param>
        /// <remarks>
        /// This functionality to be added just after mainstream NTFS reading part is done.
        /// </remarks>
        public void Verify(VerifyLevel level)
            {
            throw new Exception("The method or operation is not implemented.");
            }



        #endregion


        /// <summary>
        /// Gets file system cluster space.
        /// </summary>
        public IClusterSpace Space { get; private set; }




        /// <summary>
        /// Gets file system entry point sector.
        /// </summary>
        public ulong StartSector { get; private set; }

        /// <summary>
        /// Gets file system length in sectors.
        /// </summary>
        public ulong SectorCount { get; private set; }


        /// <summary>
        /// Gets file system type name.
        /// </summary>
        public string FSTypeName
            {
            get
                {
                return "NTFS";
                }
            }

        /// <summary>
        /// Gets file system version.
        /// </summary>
        /// <remarks>
        /// One that I don't know how to determine for NTFS.
        /// </remarks>
        public string FSVersion
            {
            get
                {
                throw new Exception("The method or operation is not implemented.");
                }
            }

        /// <summary>
        /// Gets whether file system paths is case sensitive.
        /// </summary>
        public bool IsFSCaseSensitive
            {
            get
                {
                return false;
                }
            }





        /// <summary>
        /// Gets the number of sectors per cluster.
        /// </summary>
        public ulong SectorsPerCluster
            {
            get
                {
                // Example: a 4096-byte cluster on 512-byte sectors gives 8.
                return this.BootSector.ClusterSize / this.BootSector.BytesPerSector;
                }
            }


        /// <summary>
        /// Gets string encoding scheme used in this FS.
        /// </summary>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// Gets string encoding scheme used in this FS.
        /// </summary>
        public Encoding DefaultEncoding { get; private set; }


        /// <summary>
        /// Gets partition label (if any).
        /// </summary>
        public string PartitionLabel
            {
            get
                {
                return __PartitionLabel;
                }
            }


        /// <summary>
        /// Gets the data cluster space.
        /// </summary>
        /// <value>The data space.</value>
        public IClusterSpace DataSpace { get { return Space; } }


        /// <summary>
        /// Gets file system file class instance for given file system specific descriptor.
        /// </summary>
        /// <param name="descriptor">File system specific file entry location descriptor.</param>
        /// <returns>File entry.</returns>
        /// <exception cref="ArgumentNullException">Input descriptor is null.</exception>
        /// <exception cref="InvalidCastException">Input descriptor type is not valid for this file system type.</exception>
        /// <exception cref="NTFSException">Input object is not a file.</exception>
        public IFsFile FileForDescriptor(object descriptor)
            {
            // Directories are rejected after the MFT read, so this method only ever returns plain
            // files.
            ulong desc=AssertDescriptor(descriptor);
            NtfsFileEntry entry=MFT.ReadMftEntry(desc);
            if (entry.IsDirectoryEntry)
                {
                throw new NTFSException(Str.Get("NTFSException_DescriptorIsNotFile",descriptor));
                }
            NtfsFile file=new NtfsFile();
            file.Initialize(entry,this.Space,MFT);
            return file;
            }

        /// <summary>
        /// Gets file system directory class instance for given file system specific descriptor.
        /// </summary>
        /// <param name="descriptor">File system specific directory entry location descriptor.</param>
        /// <returns>Directory.</returns>
        /// <exception cref="ArgumentNullException">Input descriptor is null.</exception>
        /// <exception cref="InvalidCastException">Input descriptor type is not valid for this file system type.</exception>
        /// <exception cref="NTFSException">Input object is not a directory.</exception>
        public IFSDirectory DirectoryForDescriptor(object descriptor)
            {

            ulong desc=AssertDescriptor(descriptor);

            // The root is answered from the Root instance built in Init without reading the MFT,
            // so every caller shares that one object.
            if (NtfsMft.IsRootDirEntry(desc))
                {
                return Root;
                }

            NtfsFileEntry entry=MFT.ReadMftEntry(desc);
            if (!entry.IsDirectoryEntry)
                {
                throw new NTFSException(Str.Get("NTFSException_DescriptorIsNotDirectory",descriptor));
                }
            NTFSDirectory dir=new NTFSDirectory(this.BootSector.IndexRecordSize,this.SectorSize);
            dir.Initialize(entry,this.Space,MFT);
            return dir;
            }

        private static ulong AssertDescriptor(object descriptor)
            {
            // Only a boxed ulong MFT reference passes this check; a descriptor of any other type
            // ends in an NTFSException.
            if (descriptor is UInt64)
                {
                return (ulong)descriptor;
                }
            else
                {
                throw new NTFSException(Str.Get("NTFSException_InvalidDescriptorType",descriptor.GetType().ToString()));
                }
            }


        /// <summary>
        /// Gets file system object class corresponding to given file system specific object (file/directory) location descriptor.
        /// </summary>
        /// <param name="descriptor">File system specific object location descriptor.</param>
        /// <returns>File system object class instance.</returns>
        /// <exception cref="ArgumentNullException">Input descriptor is null.</exception>
        /// <exception cref="InvalidCastException">Input descriptor type is not valid for this file system type.</exception>
        /// <exception cref="NTFSException">Input descriptor cannot describe any FS object.</exception>
        public IFsFile FSObjectForDescriptor(object descriptor)
            {
            ulong desc=AssertDescriptor(descriptor);
            if (NtfsMft.IsRootDirEntry(desc))
                {
                // Root is an NTFSDirectory returned through IFsFile. Callers can test for
                // IFSDirectory to tell the two kinds apart.
                return Root;
                }

            NtfsFileEntry entry=MFT.ReadMftEntry(desc);

            if (entry.IsDirectoryEntry)
                {
                NTFSDirectory dir=new NTFSDirectory(this.BootSector.IndexRecordSize,this.SectorSize);
                dir.Initialize(entry,this.Space,MFT);
                return dir;
                }
            else
                {
                NtfsFile file=new NtfsFile();
                file.Initialize(entry,this.Space,MFT);
                return file;
                }
            }

        /// <summary>
        /// Enumerates directory contents directory file entries (files, directories, etc).
        /// </summary>
        /// <param name="directory">Directory to enumerate content.</param>
        /// <returns>Directory contents in <see cref="IFileNameInfo"></see> instances.</returns>
        /// <exception cref="ArgumentNullException">Argument directory is null.</exception>
        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
            {
            // The work is done by the directory itself, which is given this file system for its
            // MFT and space.
            return directory.EnumDirContents(this);
            }

        /// <summary>
        /// Checks whether a given cluster space object pointer describes a file system directory or not.
        /// </summary>
        /// <param name="descriptor">File system specific descriptor for an object.</param>
        /// <returns><b>true</b> if descriptor describes a directory, <b>false</b> if it describes a simple file.</returns>
        /// <exception cref="ArgumentNullException">Descriptor is null.</exception>
        public bool IsDirectory(object descriptor)
            {
            ulong desc=AssertDescriptor(descriptor);
            // The root is not special-cased here, so this always costs an MFT read.
            NtfsFileEntry entry=MFT.ReadMftEntry(desc);

            return entry.IsDirectoryEntry;
            }

        /// <summary>
        /// Determines whether 'descriptor' points to the root directory item in the cluster space.
        /// </summary>
        /// <param name="descriptor">File descriptor to check.</param>
        /// <returns><c>true</c> if points to the root directory, <c>false</c> otherwise.</returns>
        /// <exception cref="NetFSTools.NTFS.NTFSException">Thrown if 'descriptor' is not defined.</exception>
        public bool IsRootDirDescriptor(object descriptor)
            {
            ulong desc=AssertDescriptor(descriptor);
            return NtfsMft.IsRootDirEntry(desc);
            }

        private NTFSSystemDirectory __SystemDirectory;

        /// <summary>
        /// Cluster space access to supplied stream data.
        /// </summary>
        private IClusterSpace __Space;

        /// <summary>
        /// Partition label.
        /// </summary>
        private string __PartitionLabel;
        }//NtfsFileSystem
    }
