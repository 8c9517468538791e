/*
 * A logical file whose bytes live in one extent of a shared data source. Reads and writes pass
 * through to that source. Writes and stored hashes mark the file dirty under a lock. On dispose
 * the source is flushed and, if dirty, the entry's size and extent list are replaced by the
 * source's current single extent. Hashes are stored in and read from the entry's MD5 and SHA1
 * fields.
 */
using Common;
using Common.Hashing;
using Common.Logical;
using EWFLib.L01.Sections.Categories;
using EWFLib.L01.Sections.Categories.FileEntries;

namespace EWFLib.L01;

internal class L01LogicalFile : L01LogicalEntry, IDataSourceHashSaver
{
    /// <summary>
    /// Only these hash types are copied into the entry; any other types in the given dictionary are
    /// ignored.
    /// </summary>
    private static readonly IReadOnlyList<HashType> __SupportedHashesType = new List<HashType>
    {
        HashType.MD5,
        HashType.SHA1
    };

    /// <summary>
    /// Set by any write or stored hash, and decides whether Dispose rewrites the entry's size and
    /// extents.
    /// </summary>
    private bool __IsDirty;

    private readonly object __Sync = new();

    private readonly SingleExtentDataSource __Ds;

    public ulong Size => __Ds.Size;

    public bool IsReadOnly => __Ds.IsReadOnly;

    public int AlignmentInBytes => __Ds.AlignmentInBytes;

    public L01LogicalFile(FilesCategoryEntry entry, SingleExtentDataSource ds)
        : base(entry)
    {
        __Ds = ds;
    }

    public void SetHashes(IReadOnlyDictionary<HashType, string> hashes)
    {
        lock (__Sync)
        {
            foreach (var hashType in __SupportedHashesType)
            {
                if (hashes.TryGetValue(hashType, out var hash))
                {
                    if (hashType == HashType.MD5)
                    {
                        Entry.MD5 = hash;
                    }
                    else if (hashType == HashType.SHA1)
                    {
                        Entry.SHA1 = hash;
                    }

                    __IsDirty = true;
                }
            }
        }
    }

    /// <summary>
    /// Reads go straight to the source without taking the lock.
    /// </summary>
    public void Read(IntPtr destination, uint byteCount, ulong dataOffset)
    {
        __Ds.Read(destination, byteCount, dataOffset);
    }

    public void Write(IntPtr source, uint byteCount, ulong dataOffset)
    {
        lock (__Sync)
        {
            __IsDirty = true;
            __Ds.Write(source, byteCount, dataOffset);
        }
    }

    public void Dispose()
    {
        lock (__Sync)
        {
            __Ds.Dispose();
            if (__IsDirty)
            {
                // A file that was never written or hashed keeps the size and extents its entry
                // already had.
                Entry.Size = (long)__Ds.Size;
                Entry.BinaryExtents = new List<BinaryExtent>
                {
                    __Ds.Extent
                };
            }
        }
    }

    public void Flush()
    {
        __Ds.Flush();
    }

    public int AlignmentOverflowInBytes()
    {
        return __Ds.AlignmentOverflowInBytes();
    }

    public IReadOnlyDictionary<HashType, string> GetHashes()
    {
        var hashes = new Dictionary<HashType, string>();
        lock (__Sync)
        {
            // A hash not set holds its "not set" value, which is no hash of the file.
            if (Entry.MD5 != ITreeCategory.MD5_NOT_SET_CHECKSUM)
            {
                hashes.Add(HashType.MD5, Entry.MD5);
            }

            if (Entry.SHA1 != ITreeCategory.SHA1_NOT_SET_CHECKSUM)
            {
                hashes.Add(HashType.SHA1, Entry.SHA1);
            }
        }

        return hashes;
    }
}
