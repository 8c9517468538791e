namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// What the hex editor reads its bytes from: a disk (DiskData) or a buffer (PredefinedData).
    /// Data holds the bytes read from FromOffset on; offsets and LBAs are absolute.
    /// </summary>
    public interface IDataSource
    {
        uint SectorSize { get; }

        ulong SectorCount { get; }

        ulong BytesCount { get; }

        byte[] Data { get; set; }

        ulong FromOffset { get; set; }

        bool IsDataChanged { get; set; }

        byte GetByte(ulong offset);

        byte[] GetBytes(ulong offset, int count);

        byte[] GetSector(long LBA);

        SectorState GetSectorState(long LBA);
    }
}
