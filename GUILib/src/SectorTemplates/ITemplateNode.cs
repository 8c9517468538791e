/*
 * Node of a template tree, holding its bytes, length, type and children.
 */
using System.Collections.Generic;

namespace GUILib.SectorTemplates
{
	public interface ITemplateNode
	{
		uint Length { get; set; }
		byte[] Data { get; }
		NodeType TemplateNodeType { get; }
		string Name { get; }
		IReadOnlyList<ITemplateNode> ChildNodes { get; }
		ITemplateNode Clone(string name);
		/// <summary>
		/// Row and offset are passed by reference, so traversal advances them for the caller.
		/// </summary>
		void DisplaySubtreeDfs(ITemplateDisplayMethod displayMethod, ref int currentRow, ref uint currentOffset, bool endOfGroup);
	}
}
