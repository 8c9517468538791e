/*
 * Value type pairing a selected value's offset with its length.
 */
namespace GUILib.SectorTemplates
{
	public struct SelectedTemplateData
	{
		public ulong Offset;
		public uint SelectedValueLength;
	}
}
