/*
 * Exposes one extent of a target data source as a data source of its own, shifting offsets by the
 * extent's start. Without an extent it starts empty at the target's current end, so writes append
 * there. Its size grows as writes go past the end.
 */
using Common;
using Common.Logical;
using EWFLib.L01.Sections.Categories.FileEntries;

namespace EWFLib.L01;

internal class SingleExtentDataSource : IDataSource, IWithAlignment
{
    private readonly IDataSource __Target;
    private readonly long __Offset;
    private long __Size;

    public SingleExtentDataSource(IDataSource target, BinaryExtent? extent = null)
    {
        __Target = target ?? throw new ArgumentNullException(nameof(target));
        __Offset = extent?.Offset ?? (long)__Target.Size;
        __Size = extent?.Size ?? 0;
    }

    public BinaryExtent Extent => new(__Offset, __Size);
    public ulong Size => (ulong)__Size;
    public int AlignmentInBytes => EWFType.L01.BytesPerSectorInVolumeDataSection;
    public bool IsReadOnly => __Target.IsReadOnly;

    public int AlignmentOverflowInBytes()
    {
        return (int)((long)__Target.Size % AlignmentInBytes);
    }

    public void Read(IntPtr destination, uint byteCount, ulong dataOffset)
    {
        // A read must lie fully inside the extent; for example, with size 100, reading 20 bytes at
        // offset 90 is refused.
        var leftSize = (ulong)Extent.Size - dataOffset;
        if (dataOffset > (ulong)Extent.Size || leftSize < byteCount)
        {
            throw new ArgumentOutOfRangeException(nameof(dataOffset), "Read request is out of bounds");
        }

        var realOffset = (ulong)Extent.Offset + dataOffset;
        __Target.Read(destination, byteCount, realOffset);
    }

    public void Write(IntPtr source, uint byteCount, ulong dataOffset)
    {
        // A write may start no later than the current end, so the extent grows without gaps. For
        // example, with size 100, writing 50 bytes at offset 100 gives size 150.
        if ((long)dataOffset > __Size)
        {
            throw new ArgumentOutOfRangeException(nameof(dataOffset), "Write request is out of bounds");
        }

        var realOffset = (ulong)Extent.Offset + dataOffset;
        __Target.Write(source, byteCount, realOffset);
        __Size = Math.Max(__Size, (long)dataOffset + byteCount);
    }

    public void Dispose()
    {
        Flush();
    }

    public void Flush()
    {
        __Target.Flush();
    }
}
