/*
 * Renders template nodes into rows; Init receives the owner window and root node.
 */
using System.Windows;

namespace GUILib.SectorTemplates
{
	public interface ITemplateDisplayMethod
	{
		bool Init(Window owner, ITemplateNode rootNode);
		void Finish();
		void AddField(ITemplateNode item, int currentRow, uint currentOffset, bool endOfGroup);
		void AddGroup(ITemplateNode node, int currentRow);
	}
}
