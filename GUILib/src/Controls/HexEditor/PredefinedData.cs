/*
 * In-memory data source that serves a byte array as sectors starting at FromOffset. All sectors
 * share one state. Assigning a new array sets that state to READY and marks the data as changed.
 */
using System;

namespace GUILib.Controls.HexEditor;

public class PredefinedData : IDataSource
{
    private byte[] __Data;
    private SectorState __State;

    public PredefinedData(uint sectorSize)
    {
        SectorSize = sectorSize;
    }

    public uint SectorSize { get; }

    public bool IsDataChanged { get; set; }

    public byte[] Data
    {
        get => __Data;
        set
        {
            __Data = value;
            SetSectorState(SectorState.READY);
            IsDataChanged = true;
        }
    }

    public ulong FromOffset { get; set; }

    public ulong BytesCount
    {
        get
        {
            return (ulong)(Data?.Length ?? 0);
        }
    }

    public ulong SectorCount
    {
        get
        {
            // Counts whole sectors only and drops a trailing partial sector, so 1000 bytes with
            // 512-byte sectors gives 1.
            return BytesCount / SectorSize;
        }
    }

    public byte GetByte(ulong offset)
    {
        return Data[(int)(offset - FromOffset)];
    }

    public byte[] GetBytes(ulong offset, int count)
    {
        byte[] res = new byte[count];
        Array.Copy(__Data, (int)offset, res, 0, count);
        return res;
    }

    public byte[] GetSector(long LBA)
    {
        byte[] res = new byte[SectorSize];
        // The LBA is turned into an absolute offset, which is then made relative to FromOffset to
        // index the array.
        ulong offset = (ulong)LBA * SectorSize;

        Array.Copy(__Data, (int)(offset - FromOffset), res, 0, (int)SectorSize);
        return res;
    }

    public SectorState GetSectorState(long LBA)
    {
        // The LBA is not used; every sector reports the shared state.
        return __State;
    }

    public void SetSectorState(SectorState state)
    {
        __State = state;
    }
}
