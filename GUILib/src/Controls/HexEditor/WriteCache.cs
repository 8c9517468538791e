/*
 * Holds edited bytes on top of the original data, keyed by 64-bit offset, in a
 * LongWrittenBytesDictionary. Writing a byte equal to the original removes the edit instead of
 * storing it. New edits are refused once the cache has grown past CACHE_SIZE entries.
 */
using System.Collections.Generic;

namespace GUILib.Controls.HexEditor;
public class WriteCache
{
    private LongWrittenBytesDictionary __Cache = new();

    private const int CACHE_SIZE = 10485760;

    public bool TrySetValue(ulong offset, byte value, byte originalValue)
    {
        if (value == originalValue)
        {
            ClearValue(offset);
            return true;
        }

        // Writes that return false are not stored.
        if (__Cache.Count <= CACHE_SIZE)
        {
            __Cache.SetValue(offset, value);
            return true;
        }
        return false;
    }

    public byte GetValue(ulong offset)
    {
        return __Cache.GetValue(offset);
    }

    public bool TryGetValue(ulong offset, out byte value)
    {
        return __Cache.TryGetValue(offset, out value);
    }

    public void ClearValue(ulong offset)
    {
        __Cache.ClearValue(offset);
    }

    public byte?[] GetBytes(ulong offset, int count)
    {
        byte?[] row = new byte?[count];
        for (uint i = 0; i < count; i++)
        {
            if (TryGetValue(offset + i, out byte value))
                row[i] = value;
        }
        return row;
    }

    public void Clear()
    {
        __Cache.Clear();
    }

    public bool ContainOffset(ulong offset)
    {
        return __Cache.ContainOffset(offset);
    }

    public HashSet<long> GetAllModifiedSectors(uint sectorSize)
    {
        HashSet<long> sectors = [];

        // Maps each edited offset to its sector index. With 512-byte sectors, offsets 0 and 511
        // give sector 0 and offset 512 gives sector 1; the set keeps each sector once.
        foreach (ulong idx in __Cache.Keys)
            sectors.Add((long)(idx / sectorSize));

        return sectors;
    }

    public IEnumerable<ulong> ChangedBytes { get { return __Cache.Keys; } }

    public long Size { get { return __Cache.Count; } }
}
