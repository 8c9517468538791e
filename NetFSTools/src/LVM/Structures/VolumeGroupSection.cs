/*
 * Parses an LVM metadata buffer into a tree and keeps the volume group built from the first
 * container node under the root.
 */
using NetFSTools.LVM.Exceptions;

using System.Linq;

namespace NetFSTools.LVM.Structures;

internal class VolumeGroupSection
{
	public VolumeGroup VolumeGroup { get; }

	private VolumeGroupSection(VolumeGroup volumeGroup)
	{
		VolumeGroup = volumeGroup;
	}

	public static VolumeGroupSection Create(Common.Segment buffer, int metadataSizeInBytes)
	{
		var metadataTree = new LVMMetadataTree(buffer, metadataSizeInBytes);

		// First throws when the root has no container node; later containers are never passed to
		// VolumeGroup.Create.
		var volumeGroup = metadataTree.Root.Nodes
			.OfType<LVMTreeNode.Container>()
			.Select(VolumeGroup.Create)
			.First()
			;

		return new VolumeGroupSection(volumeGroup);
	}
}
