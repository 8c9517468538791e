/*
 * Kinds of template node: groups, arrays, root, fields and unused regions.
 */
namespace GUILib.SectorTemplates
{
	public enum NodeType
	{
		Group,
		ConditionalGroup,
		Array,
		Root,
		Field,
		UnusedField,
		UnusedSpace,
	};
}
