namespace EWFLib.Sections
{
	internal partial class EWFHeaderSection : EWFSection
	{
	}
}
