/*
 * Buttons, images and results for an extended message box.
 */
using System.Windows;

namespace GUILib.Windows
{
	public enum MessageBoxExtendedButton
	{
		/// <summary>
		/// Because this starts at 1, each button's value equals the same-named result, e.g.
		/// OpenFolder is 11 in both.
		/// </summary>
		Yes = 1,
		No,
		Cancel,
		OK,
		YesToAll,
		NoToAll,
		GoToImaging,
		Continue,
		SelectTarget,
		ContinueAnyway,
		OpenFolder,
	}

	public enum MessageBoxExtendedImage
	{
		None,
		Error,
		Hand,
		Shield,
		Question,
		Exclamation,
		Warning,
		Information,
		Asterisk,
	}

	public enum MessageBoxExtendedResult
	{
		None,
		Yes,
		No,
		Cancel,
		OK,
		YesToAll,
		NoToAll,
		GoToImaging,
		Continue,
		SelectTarget,
		ContinueAnyway,
		OpenFolder,
	}
}
