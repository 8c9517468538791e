/*
 * Separator with a Title string and a LeftLineWidth value for its template to display. Both are
 * dependency properties registered in the static constructor, defaulting to an empty title and
 * 16.0. The default style key is overridden so WPF looks up a style keyed to this type instead of
 * the Separator style.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls;

public class TitledSeparator : Separator
{
    public static readonly DependencyProperty TitleProperty;
    public static readonly DependencyProperty LeftLineWidthProperty;

    static TitledSeparator()
    {
        TitleProperty = DependencyProperty.Register(nameof(Title),
            typeof(string),
            typeof(TitledSeparator),
            new PropertyMetadata(string.Empty));
        LeftLineWidthProperty = DependencyProperty.Register(nameof(LeftLineWidth),
            typeof(double),
            typeof(TitledSeparator),
            new PropertyMetadata(16.0));

        DefaultStyleKeyProperty.OverrideMetadata(typeof(TitledSeparator),
            new FrameworkPropertyMetadata(typeof(TitledSeparator)));
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public double LeftLineWidth
    {
        get => (double)GetValue(LeftLineWidthProperty);
        set => SetValue(LeftLineWidthProperty, value);
    }
}
