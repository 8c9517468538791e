using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// The volume group section of the metadata ("name { id = ... extent_size = ...
/// physical_volumes { ... } logical_volumes { ... } }").
/// </summary>
internal class VolumeGroup
{
	public string Name { get; }
	public string Id { get; }
	public ulong ExtentSizeInSectors { get; }
	public List<PhysicalVolume> PhysicalVolumes { get; }
	public List<LogicalVolume> LogicalVolumes { get; }

	private VolumeGroup(string name, string id, ulong extentSizeInSectors, List<PhysicalVolume> physicalVolumes, List<LogicalVolume> logicalVolumes)
	{
		Name = name;
		Id = id;
		ExtentSizeInSectors = extentSizeInSectors;
		PhysicalVolumes = physicalVolumes;
		LogicalVolumes = logicalVolumes;
	}

	public static VolumeGroup Create(LVMTreeNode.Container node)
	{
		return new VolumeGroup(
			node.Name,
			node.GetString("id"),
			node.GetNumber("extent_size"),
			Sections(node, "physical_volumes").Select(PhysicalVolume.Create).ToList(),
			Sections(node, "logical_volumes").Select(LogicalVolume.Create).ToList());
	}

	/// <summary>
	/// A group without logical volumes has no logical_volumes section.
	/// </summary>
	private static IEnumerable<LVMTreeNode.Container> Sections(LVMTreeNode.Container node, string name) =>
		node.Nodes.OfType<LVMTreeNode.Container>().Where(it => it.Name == name).SelectMany(it => it.Nodes.OfType<LVMTreeNode.Container>());
}

/// <summary>
/// One physical volume of the group, as the metadata lists it; sizes are in sectors.
/// </summary>
internal class PhysicalVolume
{
	public string Name { get; private set; }
	public string Id { get; private set; }
	public string IdWithoutDashes => Id.Replace("-", string.Empty);
	public string Device { get; private set; }
	public ulong DeviceSizeInSectors { get; private set; }
	public ulong StartExtentInSectors { get; private set; }
	public ulong ExtentCount { get; private set; }

	public static PhysicalVolume Create(LVMTreeNode.Container node) => new PhysicalVolume
	{
		Name = node.Name,
		Id = node.GetString("id"),
		Device = node.GetString("device"),
		DeviceSizeInSectors = node.GetNumber("dev_size"),
		StartExtentInSectors = node.GetNumber("pe_start"),
		ExtentCount = node.GetNumber("pe_count")
	};
}
