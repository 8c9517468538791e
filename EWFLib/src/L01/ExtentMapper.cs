/*
 * Maps a logical byte offset onto extents laid end to end in list order. Appending merges a new
 * extent into the last one when the last is continued by it.
 */
using EWFLib.L01.Sections.Categories.FileEntries;

namespace EWFLib.L01;

internal class ExtentMapper
{
    private readonly List<BinaryExtent> __Extents = [];

    public ExtentMapper(IEnumerable<BinaryExtent> extents)
    {
        __Extents.AddRange(extents);
    }

    public IReadOnlyList<BinaryExtent> Extents => __Extents;

    /// <summary>
    /// Walks the extents, adding up their sizes until the offset falls inside one. For example,
    /// with sizes 100 and 50, offset 120 gives the second extent at 20. Negative offsets and
    /// offsets at or past the end give (null, 0).
    /// </summary>
    public (BinaryExtent? extent, long offsetInExtent) GetExtent(long offset)
    {
        var acc = 0L;
        foreach (var extent in __Extents)
        {
            if (offset >= acc && offset < acc + extent.Size)
            {
                return (extent, offset - acc);
            }

            acc += extent.Size;
        }

        return (null, 0);
    }

    public void AppendExtent(BinaryExtent extent)
    {
        var maybeExtent = __Extents.LastOrDefault();
        BinaryExtent newExtent;
        if (maybeExtent != null && maybeExtent.IsContinuedBy(extent))
        {
            __Extents.Remove(maybeExtent);
            newExtent = new BinaryExtent(maybeExtent.Offset, maybeExtent.Size + extent.Size);
        }
        else
        {
            newExtent = extent;
        }

        __Extents.Add(newExtent);
    }

    public long Size => __Extents.Sum(extent => extent.Size);
}
