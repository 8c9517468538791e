/*
 * A placeholder for sections with unrecognised or unparsed names: it keeps the name, skips to
 * NextOffset when read, flags the format as unknown and refuses to be written.
 */
using System;
using EWFLib.Exceptions;

namespace EWFLib.Sections
{
	internal class EWFUnknownSection : EWFSection
	{
		public EWFUnknownSection(string sectionName, ulong sectionStart, ulong nextOffset, ulong size) 
			: base(SectionType.Unknown, sectionStart, nextOffset, size)
		{
			// An x_encryption section stops parsing at construction with EWFXWaysEncrypted.
			if (sectionName == "x_encryption")
				throw new EWFXWaysEncrypted();
			
			Name = sectionName;
		}

        public string Name { get; }

		protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
		{
			isUnknownFormat = true;
			io.Position = NextOffset;
		}

		public override void Write(EWFFileIo io)
		{
			throw new NotSupportedException("Unknown sections cannot be written.");
		}
	}
}
