/*
 * Defines a button type that replaces the inherited Button style with a default style keyed to its
 * own type.
 */
namespace GUILib
{
    using System.Windows;
    using System.Windows.Controls;

    public class CloseButton : Button
    {
        static CloseButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CloseButton), new FrameworkPropertyMetadata(typeof(CloseButton)));
        }
    }
}
