/*
 * Data types a template field may have; each numeric type's Description string matches its width
 * in bytes, e.g. Int32 is 4.
 */
using System.ComponentModel;

namespace GUILib.SectorTemplates
{
	public enum DataType
	{
		Hex,
		[Description("8")]
		Int64,
		[Description("4")]
		Int32,
		[Description("2")]
		Int16,
		[Description("1")]
		Int8,
		[Description("8")]
		UInt64,
		[Description("4")]
		UInt32,
		[Description("2")]
		UInt16,
		[Description("1")]
		UInt8,
		[Description("4")]
		Float,
		[Description("8")]
		Double,
		ASCII,
		CASCII,
		Unicode,
		Custom,
		None,
	}
}
