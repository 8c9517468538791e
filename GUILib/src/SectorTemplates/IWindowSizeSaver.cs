/*
 * Loads and saves the size of a given WPF window.
 */
using System.Windows;

namespace GUILib.SectorTemplates
{
	public interface IWindowSizeSaver
	{
		void Load(Window window);
		void Save(Window window);
	}
}
