/*
 * Abstract base for the LVM exceptions; every subclass must pass a message.
 */
using System;

namespace NetFSTools.LVM.Exceptions;

internal abstract class LVMException : Exception
{
	protected LVMException(string message) : base(message) { }
}
