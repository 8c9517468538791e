/*
 * Field attribute that carries a short and a long description plus obsolete and ignored flags,
 * which default to empty text or false.
 */
using System;

namespace Common
{
	[AttributeUsage(AttributeTargets.Field)]
	public class DescriptionAttribute : Attribute
	{
		public DescriptionAttribute(string description)
		{
			this.Description = description;
		}

		public DescriptionAttribute()
		{
		}

		public string Description { get; private set; } = "";
		public string LongDesc = "";
		public bool IsObsolete = false;
		public bool IsIgnored = false;
	} // DescriptionAttribute
} // Common
