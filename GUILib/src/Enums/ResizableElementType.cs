/*
 * Kinds of layout element whose size can be adjusted.
 */
namespace GUILib.Enums
{
	public enum ResizableElementType
	{
		RowDefinition,
		ColumnDefinition,
		GridView,
		StackPanel,
		TabControl,
		DataGrid
	}
}
