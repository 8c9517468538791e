/*
 * Holds a text box and its last recorded text, and passes both with a change event to
 * UIHelper.UndoTextBoxChange.
 */
using System.Windows.Controls;

namespace GUILib;

public class TextBoxTextUnchanger
{
	private readonly TextBox __TextBox;

	/// <summary>
	/// Stays null until UpdatePrevious is first called, so call it before UndoChange.
	/// </summary>
	private string __Previous;

	public TextBoxTextUnchanger(TextBox textBox)
	{
		__TextBox = textBox;
	}

	public void UpdatePrevious(string text)
		=> __Previous = text;

	// https://stackoverflow.com/questions/1394131/getting-previous-text-value-of-a-textbox-before-its-text-changed-event-fires
	public void UndoChange(TextChangedEventArgs e)
		=> UIHelper.UndoTextBoxChange(e, __TextBox, __Previous);
} 
