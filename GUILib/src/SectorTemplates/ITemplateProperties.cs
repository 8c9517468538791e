/*
 * Bundles the matcher, window size saver and text-saving display method for templates.
 */
namespace GUILib.SectorTemplates
{
	public interface ITemplateProperties
	{
		ITemplateMatcher Matcher { get; }
		IWindowSizeSaver SizeSaver { get; }
		ITemplateDisplayMethod TextSaveMethod { get; }
	}
}
