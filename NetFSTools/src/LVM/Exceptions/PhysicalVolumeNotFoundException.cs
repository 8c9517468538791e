/*
 * An LVMException whose message contains the name of the missing physical volume.
 */
namespace NetFSTools.LVM.Exceptions;

internal class PhysicalVolumeNotFoundException : LVMException
{
	public PhysicalVolumeNotFoundException(string name) : base($"Physical volume {name} not found") { }
}
