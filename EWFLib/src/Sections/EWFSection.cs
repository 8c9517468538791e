/*
 * Base type for the sections of an EWF file. Each section starts with a descriptor of
 * SECTION_DESCRIPTOR_SIZE bytes that holds a type name, the offset of the next section and the
 * section size. ReadParseSection decodes the descriptor at the stream's current position, and
 * MakeFromDescriptor picks the subclass for its type. The subclass's ReadSection then handles the
 * body. To write a section, a caller places the body with WriteBody, then calls one of the
 * WriteFinalize methods, which recomputes Size and NextOffset from the written length before
 * writing the descriptor.
 */
using System;
using System.Text;
using EWFLib.Exceptions;
using Common;

namespace EWFLib.Sections
{

	internal abstract class EWFSection
	{
		/// <summary>
		/// Bytes taken by the descriptor; every body starts this far after SectionStart.
		/// </summary>
		public const int SECTION_DESCRIPTOR_SIZE = 76;

		// ReSharper disable InconsistentNaming
		protected ulong __Size;
		// ReSharper restore InconsistentNaming

		protected EWFSection(SectionType type, ulong sectionStart, ulong nextOffset, ulong size)
		{
			Type = type;
			SectionStart = sectionStart;
			NextOffset = nextOffset;
			__Size = size;
		}

		/// <summary>
		/// Virtual so a subclass can derive the size from its own state; AdjustSize goes through
		/// this setter, so an override sees every recomputation.
		/// </summary>
		public virtual ulong Size
		{
			get { return __Size; }
			protected set { __Size = value; }
		}

		protected SectionType Type { get; }
		public ulong NextOffset { get; private set; }
		public ulong SectionStart { get; set; }

		protected abstract void ReadSection(EWFFileIo io, out bool isUnknownFormat);

		public abstract void Write(EWFFileIo io);
		/// <summary>
		/// Size becomes descriptor plus body, and the next section is placed right after it; for
		/// example, a start of 1000 with 24 body bytes gives Size 100 and NextOffset 1100.
		/// </summary>
		private void AdjustSize(ulong writtenLength)
		{
			Size = SECTION_DESCRIPTOR_SIZE + writtenLength;
			NextOffset = SectionStart + Size;
		}

		private void WriteSectionDescriptor(EWFFileIo io)
		{
			Check.NotNull(io, nameof(io));

			var typeString = EWFHelper.GetSectionHeaderString(Type);
			var nextOffset = BitConverter.GetBytes(NextOffset);
			var sectionSize = BitConverter.GetBytes(Size);
			// Zero bytes that follow the name, next-offset and size fields.
			var buffer = new byte[40];	// Padding

			io.Position = SectionStart;
			using var segment = EWFHelper.SegmentFromBytesArrays(new[] { typeString, nextOffset, sectionSize, buffer });

			// Only the first 72 bytes of the joined arrays are written as the descriptor fields.
			var fields = segment.Slice(0ul, 72ul);
			io.WriteWithChecksum(fields);
		}

		/// <summary>
		/// Fields decoded from a descriptor; Start is the stream position where the descriptor was
		/// read, not a value stored in the file.
		/// </summary>
		private struct EWFSectionDescriptor
		{
			public string Name;
			public SectionType Type;
			public ulong Start;
			public ulong NextOffset;
			public ulong Size;
		}

		/// <summary>
		/// Runs f and turns any exception into the default value of T.
		/// </summary>
		protected static T Try<T>(Func<T> f)
		{
			try { return f(); }
			catch { return default(T); }
		}
		/// <summary>
		/// Like Try, but a failure yields a zero-filled array of defaultLength bytes.
		/// </summary>
		protected static byte[] TryRaw(Func<byte[]> f, int defaultLength)
		{
			try { return f(); }
			catch { return new byte[defaultLength]; }
		}

		/// <summary>
		/// Reads the body of the section,
		/// which is the section except for the first SECTION_DESCRIPTOR_SIZE bytes.
		/// </summary>
		protected byte[] ReadBody(EWFFileIo io, bool isCompressed)
		{
			Check.Requires(io != null, nameof(io));

			var size = Size;
			// A size below the descriptor would make the unsigned body length wrap around, so it
			// is rejected; a size of exactly 76 gives an empty body.
			if (size < SECTION_DESCRIPTOR_SIZE)
				throw new EWFParseException("Invalid section size: smaller than the section descriptor");

			var bodyLength = size - SECTION_DESCRIPTOR_SIZE;
			// The limit follows the parameter types of the two read calls: a compressed read takes
			// a uint length, a checksummed read an int.
			if (isCompressed ? bodyLength > uint.MaxValue : bodyLength > int.MaxValue)
				throw new EWFParseException("Invalid section size: section body too large");

			io.Position = SectionStart + SECTION_DESCRIPTOR_SIZE;

			// Declared outside the try so the finally can dispose it even if GetByteArray throws;
			// it stays null if the allocation itself fails.
			Segment buffer = null;
			try
			{
				buffer = isCompressed
				? io.AllocateReadCompressed((uint)bodyLength)
				: io.AllocateReadWithChecksum((int)bodyLength);
				return buffer.GetByteArray();
			}
			finally { buffer?.Dispose(); }
		}

		private const int BEST_COMPRESSION = 9;

		protected uint WriteBody(byte[] buffer, EWFFileIo io, bool isCompressed)
		{
			Check.Requires(io != null, nameof(io));

			using var data = EWFHelper.GetSegment(buffer);
			io.Position = SectionStart + SECTION_DESCRIPTOR_SIZE;
			// Returns the number of bytes written, which callers can pass as writtenLength to a
			// WriteFinalize method.
			return isCompressed ? io.WriteCompressed(data, EWFCompressionLevel.Best) : io.WriteWithChecksum(data);
		}

		protected void SetPosAfterSectionDescriptor(EWFFileIo io)
		{
			io.Position = SectionStart + SECTION_DESCRIPTOR_SIZE;
		}

		/// <summary>
		/// Meant to run after the body is written: AdjustSize fixes Size and NextOffset first so
		/// the descriptor carries them, and the stream is left at NextOffset, where the following
		/// section begins.
		/// </summary>
		protected void WriteFinalizeSectionDescriptor(ulong writtenLength, EWFFileIo io)
		{
			Check.Requires(io != null, nameof(io));

			AdjustSize(writtenLength);

			io.Position = SectionStart;
			WriteSectionDescriptor(io);

			io.Position = NextOffset;
		}

		protected void WriteFinalizeSectionDescriptorWithNextOffset(ulong writtenLength, ulong nextOffset, EWFFileIo io)
		{
			Check.Requires(io != null, nameof(io));

			AdjustSize(writtenLength);
			// Replaces the offset computed by AdjustSize, so the descriptor can point anywhere,
			// such as back at the section itself.
			NextOffset = nextOffset;

			io.Position = SectionStart;
			WriteSectionDescriptor(io);

			io.Position = NextOffset;
		}

		private static EWFSectionDescriptor ReadSectionDescriptor(EWFFileIo io)
		{
			Check.Requires(io != null, nameof(io));

			// Captured before the read advances the stream; it becomes the section's start.
			var sectionStart = io.Position;

			string name;
			ulong start, nextOffset, size;
			SectionType type;

			// Make sure we handle the buffer properly.
			using (Segment data = io.AllocateReadWithChecksum(SECTION_DESCRIPTOR_SIZE))
			{
				// The first 32 bytes hold a 16-byte ASCII name padded with NUL characters, then
				// the next offset at 0x10 and the size at 0x18, both as 64-bit values.
				var header = new byte[32];
				data.ReadData(0ul, 32u, header);

				name = Encoding.ASCII.GetString(header, 0, 16).TrimEnd('\0');
				type = EWFHelper.FromString(name);
				start = sectionStart;
				nextOffset = BitConverter.ToUInt64(header, 0x10);
				size = BitConverter.ToUInt64(header, 0x18);
			}

			EWFSectionDescriptor descriptor;
			descriptor.Name = name;
			descriptor.Type = type;
			descriptor.Size = size;
			descriptor.Start = start;
			descriptor.NextOffset = nextOffset;
			return descriptor;
		}

		public static EWFSection ReadParseSection(EWFFileIo io, EWFSection previousSection, out bool isUnknownFormat)
		{
			Check.NotNull(io, nameof(io));

			var descriptor = ReadSectionDescriptor(io);
			// previousSection is only consulted for Table2, which must follow a Table section and
			// is built from it.
			var section = MakeFromDescriptor(io, descriptor, previousSection);

			// The subclass reads its own body and reports whether the section is of an unknown
			// format.
			section.ReadSection(io, out isUnknownFormat);

			return section;
		}

		private static EWFSection MakeFromDescriptor(EWFFileIo io, EWFSectionDescriptor descriptor, EWFSection previousSection)
		{
			switch (descriptor.Type)
			{
				case SectionType.Header:
				case SectionType.Header2:
					return new EWFHeaderSection(descriptor.Type == SectionType.Header2, descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Volume:
					return new EWFVolumeSection(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Data:
					return new EWFDataSection(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Sectors:
					return new EWFSectorsSection(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Table:
					// Supply the generator with the table's chunk offsets sink
					return new EWFLib.Sections.Table.EWFTableSection(io.ChunksOffsetsListProvider, descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Table2:
					if (previousSection is EWFLib.Sections.Table.EWFTableSection ewfTableSection) 
						return new EWFLib.Sections.Table.EWFTable2Section(ewfTableSection, descriptor.Start, descriptor.NextOffset, descriptor.Size);
					throw new EWFParseException("Invalid section layout: Table2 must only appear after Table");

				case SectionType.Digest:
					return new EWFDigestSection(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Hash:
					return new EWFHashSection(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Ltree:
					return new L01.Sections.EWFLtreeSection(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Error2:
					return new EWFError2Section(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Done:
					return new EWFDoneSection(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				case SectionType.Next:
					return new EWFNextSection(descriptor.Start, descriptor.NextOffset, descriptor.Size);

				// Ltypes is not parsed; like unrecognised names, it becomes an EWFUnknownSection
				// that keeps the raw name.
				case SectionType.Ltypes:
				case SectionType.Unknown:
					return new EWFUnknownSection(descriptor.Name, descriptor.Start, descriptor.NextOffset, descriptor.Size);

				// Reached for a type value that has no case here.
				default:
					throw new ArgumentOutOfRangeException(nameof(descriptor.Type));
			}
		}

		/// <summary>Creates a section with the specified type without requiring the desired dimensions.</summary>
		/// <param name="type">The type.</param>
		/// <param name="sectionStart">The section start.</param>
		/// <returns>T.</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Type</exception>
		public static T MakeWithoutDimensions<T>(SectionType type, ulong sectionStart = 0) where T : EWFSection
		{
			// Next offset and size start at zero and are set through AdjustSize when the section
			// is written.
			switch (type)
			{
				case SectionType.Header:
					// The double cast throws InvalidCastException when T does not match the type
					// created.
					return (T)(EWFSection)new EWFHeaderSection(false, sectionStart, 0, 0);

				case SectionType.Header2:
					return (T)(EWFSection)new EWFHeaderSection(true, sectionStart, 0, 0);

				case SectionType.Volume:
					return (T)(EWFSection)new EWFVolumeSection(sectionStart, 0, 0);

				case SectionType.Sectors:
					// EWFSectorsSection requires a size of at least the descriptor, so it starts
					// at exactly that, meaning an empty body.
					return (T)(EWFSection)new EWFSectorsSection(sectionStart, 0, SECTION_DESCRIPTOR_SIZE);

				case SectionType.Table:
				case SectionType.Table2:
					// Table types need extra arguments and are built by EWFTableSection instead.
					throw new InvalidOperationException("Use EWFTableSection.MakeWithoutDimensions to create Table, Table2");

				case SectionType.Data:
					return (T)(EWFSection)new EWFDataSection(sectionStart, 0, 0);

				case SectionType.Error2:
					return (T)(EWFSection)new EWFError2Section(sectionStart, 0, 0);

				case SectionType.Digest:
					return (T)(EWFSection)new EWFDigestSection(sectionStart, 0, 0);

				case SectionType.Hash:
					return (T)(EWFSection)new EWFHashSection(sectionStart, 0, 0);

				case SectionType.Next:
					return (T)(EWFSection)new EWFNextSection(sectionStart, 0, 0);

				case SectionType.Done:
					return (T)(EWFSection)new EWFDoneSection(sectionStart, 0, 0);

				case SectionType.Ltree:
					return (T)(EWFSection)new L01.Sections.EWFLtreeSection(sectionStart, 0, 0);

				default:
					// Unknown and Ltypes sections cannot be created this way.
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

        public override string ToString()
		{
			return
				$"EWFSection. Type: {Type}, SectionStart: {SectionStart}, Size: {Size}";
		}
	}
}
