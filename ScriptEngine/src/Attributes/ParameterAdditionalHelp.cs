using System;
using Common;

namespace ScriptEngine.Attributes
{
    /// <summary>
    /// <para>
    ///     This attribute is used to mark info additional to ParameterHelpAttribute. Must be used with ParameterHelp
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>This attribute could be applied only to method's parameters</para>
    /// </remarks>
    [AttributeUsage(System.AttributeTargets.Parameter, AllowMultiple = false)]
    public class ParameterAdditionalHelp : Attribute
    {
        public const string ATA_COMMAND_SET = "AtaCommandSet";

        /// <summary>
        /// Both keys are resolved through the string resources when the attribute is constructed,
        /// so a missing key throws as soon as the attribute is read by reflection.
        /// </summary>
        public ParameterAdditionalHelp(string helpDocument, string hyperlinkStringKey, string windowTitleKey = "")
        {
            if (hyperlinkStringKey == null)
            {
                throw new ArgumentNullException(nameof(hyperlinkStringKey));
            }
            // An unresolved key yields null or empty here, which is caught by the check below.
            HelpDocumentHyperlinkString = Str.TryGet(hyperlinkStringKey);
            // The window title is optional: an empty key gives an empty title, but a non-empty key
            // that resolves to nothing is an error.
            HelpWindowTitle = !string.IsNullOrEmpty(windowTitleKey) ? Str.TryGet(windowTitleKey) : "";
            if (string.IsNullOrEmpty(HelpDocumentHyperlinkString))
            {
                throw new ArgumentNullException("ScriptEngine.ResourceHyperlinkAttribute: Common.StringConstants.xaml: resource with key " + hyperlinkStringKey + " was not found");
            }
            if (!string.IsNullOrEmpty(windowTitleKey) && string.IsNullOrEmpty(HelpWindowTitle))
            {
                throw new ArgumentNullException("ScriptEngine.ResourceHyperlinkAttribute: Common.StringConstants.xaml: resource with key " + windowTitleKey + " was not found");
            }
            // HelpDocument is checked last, so a missing resource is reported before a null
            // document path.
            HelpDocument = helpDocument ?? throw new ArgumentNullException(nameof(helpDocument));
        }

        /// <summary>
        /// Путь к HTML файлу справки.
        /// </summary>
        public string HelpDocument { get; }

        public string HelpWindowTitle { get; }

        public string HelpDocumentHyperlinkString { get; }

        /// <summary>
        /// Показывает, что у команды есть параметр, имеющий в качестве справки мануал по ATA
        /// </summary>
        public bool IsAtaCommandSet => HelpDocument == ATA_COMMAND_SET;

    }
}
