namespace NetFSTools.APFS;

using Common;
using NetFSTools.APFS.Exception;

/// <summary>
/// A volume's file-system tree (inodes, directory records, file extents). Its nodes are virtual
/// objects that the volume's object map places; encrypted ones are decrypted with the volume key.
/// </summary>
public class ApfsDirectoryBTree : ApfsBTree
{
    private const uint OMAP_VAL_ENCRYPTED = 0x1;

    private readonly ApfsVolume __Volume;
    private readonly ApfsNodeMapperBTree __NodeMapper;

    public ApfsDirectoryBTree(ApfsVolume volume, ApfsNodeMapperBTree nodeMapper, ApfsContainer container, ulong rootNodeId, ulong xid)
        : base(container, rootNodeId, xid)
    {
        __Volume = volume;
        __NodeMapper = nodeMapper;
    }

    protected override Segment ReadNode(ulong nodeId)
    {
        var mapping = __NodeMapper.GetBlockId(nodeId, __Xid);
        var data = new Segment(__Container.BlockSize);
        if (mapping.BId == 0 ||
            !__Volume.ReadBlocks(data, mapping.BId, 1, (mapping.Flags & OMAP_VAL_ENCRYPTED) != 0, mapping.BId) ||
            !ApfsHelper.VerifyBlock(data))
        {
            throw new ApfsException($"ApfsDirectoryBTree: cannot read node {nodeId}");
        }

        return data;
    }
}
