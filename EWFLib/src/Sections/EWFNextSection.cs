/*
 * A section with no body: reading consumes nothing past its descriptor, and writing emits a
 * descriptor whose next offset is the section's own start.
 */
using Common;

namespace EWFLib.Sections
{
	internal class EWFNextSection : EWFSection
	{
		public EWFNextSection(ulong sectionStart, ulong nextOffset, ulong size) 
			: base(SectionType.Next, sectionStart, nextOffset, size)
		{ }

		protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
		{
			Check.NotNull(io, "");
			isUnknownFormat = false;
		}

		public override void Write(EWFFileIo io)
		{
			Check.NotNull(io, "");

			WriteFinalizeSectionDescriptorWithNextOffset(0, SectionStart, io);
		}
	}
}
