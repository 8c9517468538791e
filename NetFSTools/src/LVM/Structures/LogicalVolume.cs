using System;
using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// One logical volume: its segments ("segment1", "segment2", ...) in the order of their first
/// extent.
/// </summary>
internal class LogicalVolume
{
	public string Name { get; private set; }
	public string Id { get; private set; }
	public List<LogicalVolumeSegment> Segments { get; private set; }

	public static LogicalVolume Create(LVMTreeNode.Container node) => new LogicalVolume
	{
		Name = node.Name,
		Id = node.GetString("id"),
		Segments = node.Nodes.OfType<LVMTreeNode.Container>().Select(LogicalVolumeSegment.Create).OrderBy(it => it.StartExtent).ToList()
	};
}

/// <summary>
/// A run of logical extents mapped to the stripes of one or more physical volumes. A linear
/// run is written as type "striped" with one stripe.
/// </summary>
internal class LogicalVolumeSegment
{
	public ulong StartExtent { get; private set; }
	public ulong ExtentCount { get; private set; }
	public LogicalVolumeSegmentType Type { get; private set; }
	public uint StripeCount { get; private set; }
	public List<LogicalVolumeStripe> Stripes { get; private set; }

	public bool AllSegmentsLinear() =>
		(Type == LogicalVolumeSegmentType.SEG_LINEAR || Type == LogicalVolumeSegmentType.SEG_STRIPED) && StripeCount == 1;

	public static LogicalVolumeSegment Create(LVMTreeNode.Container node)
	{
		string type = node.GetString("type");
		var stripes = node.Nodes.OfType<LVMTreeNode.Value>().FirstOrDefault(it => it.Name == "stripes")?.Items ?? new string[0];
		return new LogicalVolumeSegment
		{
			StartExtent = node.GetNumber("start_extent"),
			ExtentCount = node.GetNumber("extent_count"),
			Type = Enum.TryParse("SEG_" + type.ToUpperInvariant().Replace('-', '_'), out LogicalVolumeSegmentType segmentType) ? segmentType : LogicalVolumeSegmentType.Unknown,
			StripeCount = node.Nodes.OfType<LVMTreeNode.Value>().Any(it => it.Name == "stripe_count") ? (uint)node.GetNumber("stripe_count") : 1,
			// The stripes list holds pairs: physical volume name, first extent on that volume.
			Stripes = Enumerable.Range(0, stripes.Count / 2)
				.Select(i => new LogicalVolumeStripe(stripes[2 * i], ulong.Parse(stripes[2 * i + 1])))
				.ToList()
		};
	}
}

internal class LogicalVolumeStripe
{
	public string PhysicalVolumeName { get; }
	public ulong StartExtent { get; }

	public LogicalVolumeStripe(string physicalVolumeName, ulong startExtent)
	{
		PhysicalVolumeName = physicalVolumeName;
		StartExtent = startExtent;
	}
}
