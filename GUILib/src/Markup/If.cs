using System;
using System.Windows.Markup;

namespace GUILib.Markup
{
    public class If : MarkupExtension
    {
        public object Debug { get; set; }
        public object Release { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
#pragma warning disable 162
#if DEBUG
            return Debug;
#endif
            return Release;
#pragma warning restore 162
        }
    }
}
