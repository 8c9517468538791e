/*
 * Adapts the ext superblock check to the scanner's validator interface: the segment is parsed as a
 * superblock and reported Valid or Invalid by ExtBootSector.IsExtBootSector, with context and
 * tagValue unused.
 */
using System;
using Common;

namespace NetFSTools.Ext;

public class ExtBootSectorValidator : FSStructureValidator
{
	public override EStructureClass Class => EStructureClass.Ext;

	public override EStructureComplexity Complexity => EStructureComplexity.Hard;

	public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
	{
		if (data == null)
		{
			throw new ArgumentNullException($"ExtBootSectorValidator.Segment {data} is null");
		}
		ExtSuperblock sb = new ExtSuperblock(data);
		if (!ExtBootSector.IsExtBootSector(sb.CommonFields))
		{
			return EStructureValidationStatus.Invalid;
		}
		return EStructureValidationStatus.Valid;
	}
}
