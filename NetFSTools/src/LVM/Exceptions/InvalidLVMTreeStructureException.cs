/*
 * An LVMException that carries only a message supplied by the caller.
 */
namespace NetFSTools.LVM.Exceptions;

internal class InvalidLVMTreeStructureException : LVMException
{
	public InvalidLVMTreeStructureException(string message) : base(message) { }
}
