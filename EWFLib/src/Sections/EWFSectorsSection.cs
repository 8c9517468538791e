/*
 * A sectors section whose body holds the media data; its Size is derived from the written body
 * length rather than stored on its own. AdjustWrittenLength grows that length as chunks are
 * placed, and Write emits the descriptor from it. Reading skips straight to NextOffset.
 */
using Common;
using EWFLib.Exceptions;

namespace EWFLib.Sections
{
	internal class EWFSectorsSection : EWFSection
	{
		// ReSharper disable InconsistentNaming
		private ulong __WrittenLength;
		// ReSharper restore InconsistentNaming

		public EWFSectorsSection(ulong sectionStart, ulong nextOffset, ulong size) 
			: base(SectionType.Sectors, sectionStart, nextOffset, size)
		{
			Check.Requires(size >= SECTION_DESCRIPTOR_SIZE, "");

			MediaDataStartOffset = SectionStart + SECTION_DESCRIPTOR_SIZE;

			if (size > 0)
				__WrittenLength = size - SECTION_DESCRIPTOR_SIZE;
		}

		public ulong WrittenLength => __WrittenLength;

		public override ulong Size
		{
			get => SECTION_DESCRIPTOR_SIZE + __WrittenLength;
			protected set
			{
				Check.Requires(value >= SECTION_DESCRIPTOR_SIZE, "");

				__Size = value;
				__WrittenLength = value - SECTION_DESCRIPTOR_SIZE;
			}
		}

		public ulong MediaDataStartOffset { get; private set; }

		public void AdjustWrittenLength(ulong chunkDataOffset, ulong chunkWrittenLength)
		{
			// The length only grows, up to the end of the furthest chunk: a section start of 1000
			// gives a media start of 1076, and a 50-byte chunk at 1176 makes the written length
			// 150 and Size 226.
			if (chunkWrittenLength <= 0 || chunkDataOffset - MediaDataStartOffset + chunkWrittenLength <= __WrittenLength) return;
			__WrittenLength = chunkDataOffset - MediaDataStartOffset + chunkWrittenLength;
			
			__Size = SECTION_DESCRIPTOR_SIZE + __WrittenLength;
		}

		protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
		{
			Check.NotNull(io, "");
			isUnknownFormat = false;

			io.Position = NextOffset;
		}

		public override void Write(EWFFileIo io)
		{
			Check.NotNull(io, "");

			WriteFinalizeSectionDescriptor(__WrittenLength, io);
		}
    }
}
