/*
 * Matches sector bytes, with an optional sector number, to a template tree.
 */
namespace GUILib.SectorTemplates
{
	public interface ITemplateMatcher
	{
		ITemplateNode MatchTemplate(byte[] data, long? sectorNumber);
	}
}
