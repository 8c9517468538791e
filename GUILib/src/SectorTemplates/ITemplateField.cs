using System;

namespace GUILib.SectorTemplates
{
	public interface ITemplateField : ITemplateNode
	{
		// Representation of data used to display templates.
		string Representation { get; }

		// Representation of value used for date parsing. If value fits date structure, this is the value that is returned.
		long RepresentationValueForDateParsing { get; }

		/// <summary>
		/// Flags tell the display how to treat the field's value.
		/// </summary>
		bool IsLink { get; }

		bool IsFileName { get; }

		bool IsDate { get; }

		DataType Type { get; }

		/// <summary>
		/// Takes two long values and yields a long sector number from this field.
		/// </summary>
		Func<long, long, long> ValueToSector { get; }
	}
}
