/*
 * Opens one APFS volume inside a container and answers file system queries on it. The constructor
 * reads and checks the volume superblock, builds the object map tree, and reads the name, UUID,
 * encryption state and password hint. The file extent tree is loaded up front only for sealed
 * volumes; the root directory tree is built on first use. Block reads go to the container and are
 * decrypted by an XTS-AES decryptor that exists only after TrySetPassword succeeds. LookupInode
 * finds an inode record in the root directory tree and parses its extended fields for the name and
 * data stream size.
 */
namespace NetFSTools.APFS;

using System.Runtime.InteropServices;
using System.Text;
using Common;
using BTree;
using Common.Encryption.XTS_AES;
using DataStructures;
using DataStructures.Native;
using APFS.Exception;
using NetFSTools.Space;
using Common.Encryption;

public partial class ApfsVolume : IFileSystemWithBitmap
{
    private const int KEY_LENGTH = 16;
    private const uint APFS_VOLUME_SIGNATURE = 0x42535041; // APSB
    private const int APFS_INCOMPAT_SEALED_VOLUME = 0x00000020;
    private const byte INO_EXT_TYPE_NAME = 4;
    private const byte INO_EXT_TYPE_DSTREAM = 8;
    /// <summary>
    /// Guards __AesDecryptor, which all decrypting reads share.
    /// </summary>
    private object __AesDecryptorSync = new();
    private readonly ApfsContainer __Container;
    private readonly APFS_SuperblockApsb __Superblock;
    private readonly bool __IsEncrypted;
    private readonly ApfsNodeMapperBTree __NodeMapperBTree;
    private readonly string __Name;
    private readonly string __PasswordHint;
    private readonly string __Uuid;
    private IClusterSpace __Space;
    private XtsCryptoTransform __AesDecryptor;
    private ApfsDirectoryBTree __RootDirBTree;
    private ApfsDirectory __RootDirectory;
    private ApfsBTree __ApfsFileExtentTree;

    public ApfsContainer Container => __Container;

    public ApfsVolume(ApfsContainer container, ulong headerBlockBlockId, ulong startSector, ulong sectorCount)
    {
        __Container = container;
        __Space = __Container;
        StartSector = startSector;
        SectorCount = sectorCount;

        var data = new Segment(container.BlockSize);
        // Read with the default decrypt false, since no decryptor exists yet during construction.
        if (!ReadBlocks(data, headerBlockBlockId, 1))
        {
            throw new ApfsException(Common.Str.Get("APFS_FailToReadVolume"));
        }

        if (!ApfsHelper.VerifyBlock(data))
        {
            throw new ApfsException(Common.Str.Get("APFS_FailToVerifyVolumeHeader"));
        }

        __Superblock = Marshal.PtrToStructure<APFS_SuperblockApsb>(data.Data);
        if (__Superblock.Magic != APFS_VOLUME_SIGNATURE)
        {
            throw new ApfsException(Common.Str.Get("APFS_InvalidVolumeSignature"));
        }

        if (__Superblock.Header.HeaderType != APFS_BlockType.VolumeSuperBlock)
        {
            throw new ApfsException(Common.Str.Get("APFS_InvalidVolumeStructure"));
        }

        // The object map is read at the volume superblock's transaction id.
        __NodeMapperBTree = new(__Superblock.OmapId, __Superblock.Header.Xid, container);
        __Uuid = Common.Helper.ByteArrayToUuidString(__Superblock.UUID.UUID);
        // Only a value of 1 in the low two flag bits counts as unencrypted; any other value,
        // including 0, marks the volume encrypted.
        __IsEncrypted = !((__Superblock.ApfsFlags & 0x3) == 1);
        if (__IsEncrypted)
        {
            var hint = container.GetPasswordHint(__Superblock.UUID);
            // The hint is fetched from the container by volume UUID and decoded with UTF-8, the
            // same as the volume name.
            __PasswordHint = Encoding.GetString(hint).Trim();
        }
        else
        {
            __PasswordHint = "";
        }

        // Invalid file name characters are removed from the trimmed volume name.
        __Name = Common.Helper.ReplaceInvalidFilenameCharacters(Encoding.GetString(__Superblock.VolumeName).Trim(), "");
        OccupiedSpace = new PartitionBitmapSpace(this);

        if (IsSealed)
        {
            // For volumes that are not sealed, ApfsFileExtentTree stays null.
            __ApfsFileExtentTree = new(container, __Superblock.FextTreeOid, __Superblock.Header.Xid);
            __ApfsFileExtentTree.InitRootNode();
        }
    }

    public ApfsDirectoryBTree RootDirBTree
    {
        get
        {
            if (__RootDirBTree != null)
            {
                return __RootDirBTree;
            }

            // Built once on first access and reused afterwards. InitRootNode is called before the
            // tree is handed out.
            __RootDirBTree =
                new(this, __NodeMapperBTree, __Container, __Superblock.RootTreeId, __Superblock.Header.Xid);
            __RootDirBTree.InitRootNode();

            return __RootDirBTree;
        }
    }

    public ApfsBTree ApfsFileExtentTree => __ApfsFileExtentTree;

    /// <summary>
    /// True when any bit of mask 0x9 is set in the incompatible features.
    /// </summary>
    internal bool IsNewTextFormat =>
        (__Superblock.IncompatibleFeatures & 0x9) != 0;


    /// <summary>
    /// Created on first access for directory id 1.
    /// </summary>
    public IFSDirectory RootDirectory => __RootDirectory ?? (__RootDirectory = new ApfsDirectory(1));

    public string UUID => __Uuid;

    public IFSDirectory SystemDirectory => null; // APFS doesn't have system files

    public IClusterSpace Space => __Space;
    public ulong StartSector { get; }
    public ulong SectorCount { get; }
    public string FSTypeName => "APFS";

    public string PartitionLabel => __Name;

    public string FSVersion =>
        __Superblock.Header.Xid
            .ToString();

    public bool IsFSCaseSensitive => true;
    public bool HardLinksSupported => true; // hard links are definitely supported by the filesystem;
    public IPartitionOccupiedSpace OccupiedSpace { get; }
    public IFileSystemBitmap Bitmap => __Container.Bitmap;
    public ulong SectorsPerCluster => __Container.SectorsPerBlock;
    public ulong FirstClusterSector => 0;
    public bool IsUnlocked => !__IsEncrypted || __AesDecryptor != null;
    public string PasswordHint => __PasswordHint;
    /// <summary>
    /// The setter discards the value, so the encoding is always UTF-8.
    /// </summary>
    public Encoding Encoding { get => DefaultEncoding; set => _ = value; }
    public Encoding DefaultEncoding => Encoding.UTF8;

    public bool IsEncrypted => __IsEncrypted;
    public bool Cached
    {
        get => __Space is CachedSpace;
        set
        {
            // Enabling wraps the current space in a CachedSpace only once. Setting false does not
            // remove an existing cache.
            if (!value || __Space is CachedSpace)
            {
                return;
            }

            __Space = new CachedSpace(__Space, 7, 128);
        }
    }

    public bool IsSealed => (__Superblock.IncompatibleFeatures & APFS_INCOMPAT_SEALED_VOLUME) !=
                            0;

    public IClusterSpace DataSpace => Space;

    /// <summary>
    /// Splits the container key into two 16-byte halves for XTS-AES-128, so the key must be at
    /// least 32 bytes long. An ApfsException from the key lookup yields null, and the volume stays
    /// locked.
    /// </summary>
    private static XtsCryptoTransform CreateVolumeDecryptor(ApfsContainer container, APFS_UUID volumeGuid,
        byte[] password)
    {
        try
        {
            var key = container.GetVolumeKey(volumeGuid, password);
            var xtsKey1 = new byte[KEY_LENGTH];
            var xtsKey2 = new byte[KEY_LENGTH];

            Buffer.BlockCopy(key, 0, xtsKey1, 0, KEY_LENGTH);
            Buffer.BlockCopy(key, KEY_LENGTH, xtsKey2, 0, KEY_LENGTH);

            return XtsAes128.Create(xtsKey1, xtsKey2).CreateDecryptor();
        }
        catch (ApfsException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false if the container read fails, or if decryption is requested while the volume is
    /// locked. With decrypt false or an unencrypted volume, the raw data is returned as read.
    /// </summary>
    internal bool ReadBlocks(Segment data, ulong blockId, ulong blockCount, bool decrypt = false, ulong cryptoId = 0)
    {
        if (!__Container.ReadBlocks(blockId, data, blockCount))
        {
            return false;
        }

        if (!decrypt || !__IsEncrypted)
        {
            return true;
        }

        if (!IsUnlocked)
        {
            return false;
        }

        const int apfsBlockSize = 512;
        // The lock serializes use of the single shared decryptor.
        lock (__AesDecryptorSync)
        {
            // Decrypts in 512-byte units, with the tweak starting at cryptoId times
            // SectorsPerBlock. Example: 2 blocks with 8 sectors per block and cryptoId 10 decrypts
            // 8192 bytes, with tweaks starting at 80.
            __AesDecryptor.TransformSegment(data.Slice(0, blockCount * __Container.SectorsPerBlock * apfsBlockSize),
                cryptoId * __Container.SectorsPerBlock, apfsBlockSize);
        }

        return true;
    }

    public IFSDirectory DirectoryForDescriptor(object descriptor)
    {
        return new ApfsDirectory((ulong)descriptor);
    }

    public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
    {
        return directory.EnumDirContents(this, false);
    }

    /// <summary>
    /// Throws ApfsException when no record is found, when the found key does not match the
    /// requested inode, or when the value is too short for the parsed layout.
    /// </summary>
    public ApfsFileNameInfo LookupInode(ulong iNode)
    {
        var key = new ApfsInodeEntryKey(iNode);
        var res = RootDirBTree.Lookup<APFS_INode>(key);
        if (res?.Val == null)
        {
            throw new ApfsException("ApfsVolume: GetInode lookup result is null");
        }

        var parsedKey = key.Parse(res.Key);
        var parsedVal = key.ParseValue(res.Val);
        if (!BTreeHelper.ValidateFound(key, parsedKey))
        {
            throw new ApfsException("ApfsVolume: GetInode lookup result is wrong");
        }

        // The value holds a fixed APFS_INode, then an extended fields header, then NumberOfExtents
        // metadata entries, then each field's data; valueEnd bounds every read.
        nint valueEnd = res.Val.Data + (nint)res.Val.Size;
        nint offset = res.Val.Data + Marshal.SizeOf<APFS_INode>();
        if ((long)offset + Marshal.SizeOf<APFS_ExtendedAttributesCollection>() > (long)valueEnd)
        {
            throw new ApfsException("ApfsVolume: GetInode value is truncated");
        }

        var xAttrsCollectionInfo = Marshal.PtrToStructure<APFS_ExtendedAttributesCollection>(offset);
        offset += Marshal.SizeOf<APFS_ExtendedAttributesCollection>();
        int metaLength = Marshal.SizeOf<APFS_ExtendedFieldsMetadata>();
        // Widening to long keeps the product from overflowing before it is compared.
        if ((long)xAttrsCollectionInfo.NumberOfExtents * metaLength > (long)valueEnd - (long)offset)
        {
            throw new ApfsException("ApfsVolume: GetInode extended fields are truncated");
        }

        APFS_ExtendedFieldsMetadata[] meta = new APFS_ExtendedFieldsMetadata[xAttrsCollectionInfo.NumberOfExtents];
        for (int i = 0; i < xAttrsCollectionInfo.NumberOfExtents; i++)
        {
            meta[i] = Marshal.PtrToStructure<APFS_ExtendedFieldsMetadata>(offset);
            offset += metaLength;
        }

        nint entryOffset = offset;
        string name = "";
        ulong size = 0;

        // Only name and data stream fields are read; other field types are just stepped over.
        // Without a name field the name stays empty, and without a data stream field the size
        // stays 0.
        Array.ForEach(meta, metadata =>
        {
            long available = (long)valueEnd - (long)entryOffset;
            if (metadata.Type == INO_EXT_TYPE_NAME)
            {
                if (available < 0)
                {
                    throw new ApfsException("ApfsVolume: GetInode extended field is out of range");
                }

                // The name ends at the first zero byte or at the field size, whichever comes
                // first, and never runs past valueEnd.
                int limit = (int)Math.Min((long)metadata.Size, available);
                int length = 0;
                while (length < limit && Marshal.ReadByte(entryOffset, length) != 0)
                {
                    length++;
                }

                name = Marshal.PtrToStringAnsi(entryOffset, length);
            }
            else if (metadata.Type == INO_EXT_TYPE_DSTREAM)
            {
                if (available < Marshal.SizeOf<APFS_InformationAboutDataStream>())
                {
                    throw new ApfsException("ApfsVolume: GetInode extended field is out of range");
                }

                APFS_InformationAboutDataStream stream =
                    Marshal.PtrToStructure<APFS_InformationAboutDataStream>(entryOffset);
                size = stream.Size;
            }

            // Each field's data is padded to 8 bytes: a 13-byte field advances 16 bytes, and a
            // 16-byte field advances exactly 16.
            entryOffset += (metadata.Size + 7) & 0xFFF8;
        });

        // SizeOnDisk takes the data stream's Size field, which ApfsFileNameInfo reports as
        // FileSize.
        return new(new() { Inode = iNode, InodeStruct = parsedVal, Name = name, SizeOnDisk = size });
    }

    public IFsFile FileForDescriptor(object descriptor)
    {
        // The descriptor must be a boxed ulong inode number, as ApfsFileNameInfo supplies; any
        // other type throws InvalidCastException.
        var iNodeId = (ulong)descriptor;
        return new ApfsFile(this, LookupInode(iNodeId));
    }

    public bool IsDirectory(object descriptor)
    {
        var iNodeId = (ulong)descriptor;
        // Each call performs a full inode lookup and parse.
        var iNodeInfo = LookupInode(iNodeId);

        return iNodeInfo.IsDirectory;
    }

    public bool TrySetPassword(string password)
    {
        // Once unlocked, further calls do not rebuild the decryptor. A failed attempt leaves it
        // null, so a later call can try again.
        if (!IsUnlocked)
        {
            __AesDecryptor = CreateVolumeDecryptor(__Container, __Superblock.UUID, Encoding.GetBytes(password));
        }

        return IsUnlocked;
    }
}
