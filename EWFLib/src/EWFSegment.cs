/*
 * Maps media offsets within one segment file onto a list of portions, each built from a sectors
 * section, a table section and an optional table2 section of the section list. The constructor
 * derives the chunk size, builds portions from the existing sections while summing MediaSize, and
 * then prepares the last portion. Reads and writes turn image-wide offsets into segment-relative
 * ones, find the covering portion and recurse once when a request crosses a portion boundary.
 * Writing at the end creates a new portion after finalizing the previous one. Finalize, GetEWFSave
 * and RepairPortion close the segment or capture and restore its portion state.
 */
using Common;
using EWFLib;
using EWFLib.Chunk;
using EWFLib.Exceptions;
using EWFLib.Sections;
using EWFLib.Sections.Table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EWFLib
{
	/// <summary>
	/// Dispose releases the file io, the last-chunk cache and the re-read buffer, so one instance
	/// owns all three.
	/// </summary>
	internal class EWFSegment : IDisposable
	{
		/// <summary>
		/// Used when no volume section gives the chunk size: it sizes the probe buffer and is the
		/// start value for rounding up.
		/// </summary>
		private const int DEFAULT_CHUNK_SIZE = 32768;
		private readonly EWFFileIo __Io;
		private readonly SectionList __SectionList;
		private readonly EWFCompressionLevel __CompressionLevel;
		private readonly ulong __MaxSegmentSize;
		private readonly List<EWFPortion> __PortionList;
		/// <summary>
		/// One chunk-sized buffer handed to every portion, shared rather than allocated per
		/// portion.
		/// </summary>
		private readonly Segment __ReReadBuffer;
		private readonly uint __MaxPortionMediaDataSize;
		private readonly uint __ChunkSize;
		/// <summary>
		/// A single cache passed to every portion and captured by GetEWFSave.
		/// </summary>
		private readonly LastChunkCache __LastChunkCache;

		public EWFSegment(SectionList sectionList, EWFCompressionLevel compressionLevel, ulong segmentMediaDataStartOffset, EWFFileIo io, ulong maxSegmentSize, uint? maxPortionMediaDataSize)
		{
			Check.Requires(sectionList != null, nameof(sectionList));
			Check.Requires(io != null, nameof(io));

			__SectionList = sectionList;
			__CompressionLevel = compressionLevel;
			__Io = io;
			__MaxSegmentSize = maxSegmentSize;
			// Computed first because the re-read buffer, the cache, the io buffers and the default
			// portion cap all depend on it.
			__ChunkSize = DetermineChunkSize(io, sectionList, compressionLevel);

			// The value is unsigned, so this only rejects zero, for example a volume section with
			// zero sectors per chunk.
			if (__ChunkSize <= 0)
			{
				throw new EWFDataError("Invalid chunk size: " + __ChunkSize);
			}

			__ReReadBuffer = new Segment(__ChunkSize);
			// Without an explicit cap the limit is derived from the chunk size in
			// CalculateMaxPortionDataSize.
			__MaxPortionMediaDataSize = maxPortionMediaDataSize ?? CalculateMaxPortionDataSize(__ChunkSize);

			__LastChunkCache = new LastChunkCache(__ChunkSize, io, __CompressionLevel);

			// MakePortionList also sums MediaSize, so reads and writes rely on it having run.
			__PortionList = MakePortionList(sectionList);
			SegmentMediaDataStartOffset = segmentMediaDataStartOffset;
			__Io.InitializeBuffers(__ChunkSize);
			InitializeLastPortion();
		}

		const int AFTER_DATA_SECTIONS_LENGTH = 1460;
		/// <summary>
		/// Reserve subtracted from the space left in GetRemainingMediaSizeForWrite; it grows by 8
		/// bytes per existing chunk, and its middle term is 768 for 32768-byte chunks (64 × 12).
		/// </summary>
		internal static long MaxAdditionalMetadataSize(uint chunkSize, long currentChunkCount)
		{
			return 1688 + (0x200000 / chunkSize) * 12 + 2 * (EWFSection.SECTION_DESCRIPTOR_SIZE + currentChunkCount * 4);
		}

		internal ulong SegmentMediaDataStartOffset { get; }
		public IEnumerable<T> GetSectionsOfType<T>() where T : EWFSection => __SectionList.SectionsOfType<T>();
		public ulong MediaSize { get; private set; }
		/// <summary>
		/// Recomputed on each call by summing the chunk counts of all portions.
		/// </summary>
		public long ChunkCount => __PortionList.Select(x => x.Table.NumberOfChunks).Sum(x => x);
		/// <summary>
		/// Looks only at the final section of the list.
		/// </summary>
		public bool IsCorrupt => __SectionList.Last() is EWFCorruptedSectorsSection;
		/// <summary>
		/// A volume data section gives bytes per sector times sectors per chunk. Otherwise the
		/// first chunk of the first table and sectors pair is probed. With several chunks its media
		/// size is the chunk size; a lone chunk may be short, so its size is rounded up by doubling
		/// from 32768, for example 40000 to 65536 and 20000 to 32768. A missing table or sectors
		/// section throws.
		/// </summary>
		private static uint DetermineChunkSize(EWFFileIo io, SectionList sectionList, EWFCompressionLevel compressionLevel)
		{
			EWFVolumeDataSection volumeDataSection = sectionList.FirstSectionOfType<EWFVolumeDataSection>();
			if (volumeDataSection != null)
			{
				return volumeDataSection.BytesPerSector * volumeDataSection.SectorsPerChunk;
			}
			var table = sectionList.SectionsOfType<EWFTableSection>().FirstOrDefault();
			var sector = sectionList.SectionsOfType<EWFSectorsSection>().FirstOrDefault();
			if (table == null || sector == null)
			{
				throw new EWFVerificationException();
			}
			using (var simBuffer = new Segment(DEFAULT_CHUNK_SIZE))
			{
				var testChunk = new EWFChunk(table, sector, 0, io, DEFAULT_CHUNK_SIZE, compressionLevel, simBuffer);
				var chunkSize = testChunk.GetMediaSize(true);
				if (table.NumberOfChunks > 1)
					return chunkSize;

				uint roundedChunkSize = DEFAULT_CHUNK_SIZE;
				while (chunkSize > roundedChunkSize)
					roundedChunkSize *= 2;

				return roundedChunkSize;
			}
		}
		/// <summary>
		/// Counts the whole chunks that fit below 0x80000000 when each takes its size plus 4 bytes,
		/// then multiplies by the chunk size: 32768 gives 65528 chunks, or 2147221504 bytes.
		/// </summary>
		private static uint CalculateMaxPortionDataSize(uint chunkSize)
		{
			return (0x80000000u / (chunkSize + 4)) * chunkSize;
		}
		/// <summary>
		/// Pairs the i-th table with the i-th sectors section and, when present, the i-th table2.
		/// Portions are laid end to end: the start chunk advances by each table's chunk count and
		/// the start offset by each portion's media size. All portions built here count as
		/// finalized.
		/// </summary>
		private List<EWFPortion> MakePortionList(SectionList sectionList)
		{
			List<EWFTableSection> tables = sectionList.SectionsOfType<EWFTableSection>().ToList();
			List<EWFTable2Section> tables2 = sectionList.SectionsOfType<EWFTable2Section>().ToList();
			List<EWFSectorsSection> sectorsSections = sectionList.SectionsOfType<EWFSectorsSection>().ToList();

			if (tables.Count != sectorsSections.Count)
				throw new EWFVerificationException($"Tables sections (count: {tables.Count}) and Sectors sections (count: {sectorsSections.Count}) count mismatch");

			ulong startChunk = 0;
			ulong startOffset = 0;
			var result = new List<EWFPortion>();

			for (int index = 0; index < tables.Count; index++)
			{
				EWFPortion newPortion = MakePortion(sectorsSections[index], tables[index], tables2.Count > index ? tables2[index] : null, startChunk,
					startOffset, index, true, result);
				MediaSize += newPortion.PortionMediaSize;
				result.Add(newPortion);
				startChunk += tables[index].NumberOfChunks;
				startOffset += newPortion.PortionMediaSize;
			}

			return result;
		}

		private void InitializeLastPortion() => __PortionList.LastOrDefault()?.InitializeLastPortion();

		private EWFPortion MakePortion(EWFSectorsSection sectors, EWFTableSection table, EWFTable2Section table2, ulong startChunk,
			ulong startOffset, int index, bool isFinalized, List<EWFPortion> portionList)
		{
			return new EWFPortion(table, table2, sectors, startOffset, startChunk, index, __Io, __ChunkSize, isFinalized,
				__LastChunkCache, __MaxPortionMediaDataSize, __CompressionLevel, __ReReadBuffer, portionList, GetMaxParallelChunksInBlock());
		}
		/// <summary>
		/// Finalizes the current last portion before appending a new sectors, table and table2
		/// triple. The sectors section starts at the previous section's NextOffset. When that
		/// section is a done section and the segment holds no media yet, the last non-done section
		/// is used instead. The new portion continues the previous one's chunk, offset and index,
		/// and stays unfinalized.
		/// </summary>
		private EWFPortion CreateNewPortion()
		{
			FinalizeLastPortion();
			EWFSection previousSection = __SectionList.Last();
			if (previousSection is EWFDoneSection && MediaSize == 0)
				previousSection = __SectionList.Last(section => !(section is EWFDoneSection));

			EWFSectorsSection sectors = EWFSection.MakeWithoutDimensions<EWFSectorsSection>(SectionType.Sectors, previousSection.NextOffset);
			EWFTableSection table = EWFTableSection.MakeWithoutDimensions(__Io.ChunksOffsetsListProvider);
			table.BaseOffset = sectors.MediaDataStartOffset;
			EWFTable2Section table2 = EWFTable2Section.MakeWithoutDimensions(table);
			table2.BaseOffset = sectors.MediaDataStartOffset;
			__SectionList.Add(sectors);
			__SectionList.Add(table);
			__SectionList.Add(table2);

			EWFPortion previousPortion = __PortionList.LastOrDefault();
			ulong newPortionStartChunk = previousPortion == null ? 0 : previousPortion.StartChunk + previousPortion.Table.NumberOfChunks;
			ulong newPortionStartOffset = previousPortion == null ? 0 : previousPortion.StartOffset + previousPortion.PortionMediaSize;
			int newPortionIndex = previousPortion != null ? previousPortion.Index + 1 : 0;
			EWFPortion newPortion = MakePortion(sectors, table, table2, newPortionStartChunk, newPortionStartOffset, newPortionIndex, false, __PortionList);
			__PortionList.Add(newPortion);
			return newPortion;
		}

		/// <summary>
		/// Walks the running total of portion sizes and returns the first portion ending past the
		/// offset. With sizes 100 and 200, offset 100 finds the second portion with the first as
		/// previous. Offset 300 finds nothing, with the second as previous, so writes there append.
		/// </summary>
		private (EWFPortion previous, EWFPortion found) FindPortion(ulong offset)
		{
			EWFPortion previousPortion = null;
			ulong coveredMediaSize = 0;
			foreach (EWFPortion portion in __PortionList)
			{
				coveredMediaSize += portion.PortionMediaSize;
				if (coveredMediaSize > offset)
					return (previous: previousPortion, found: portion);

				previousPortion = portion;
			}

			return (previous: previousPortion, found: null);
		}
		/// <summary>
		/// When the offset lies past every portion but the last portion is neither finalized nor
		/// full, that portion takes the write and previous steps back one place.
		/// </summary>
		private EWFPortion ReassignPortionsIfLastNotFull(EWFPortion currentPortion, ref EWFPortion previousPortion)
		{
			if (currentPortion != null || previousPortion == null || previousPortion.IsFinalized || previousPortion.IsFull)
				return currentPortion;

			currentPortion = previousPortion;
			int previousPortionIndex = __PortionList.IndexOf(currentPortion) - 1;
			previousPortion = previousPortionIndex >= 0 ? __PortionList[previousPortionIndex] : null;
			return currentPortion;
		}
		/// <summary>
		/// A portion may accept fewer bytes than given because of its boundary. The rest goes into
		/// one recursive call; a third level throws. An offset equal to MediaSize is allowed
		/// because that is an append, and MediaSize grows to the new end.
		/// </summary>
		private uint WriteDataInternal(Segment buffer, ulong offset, int recursionDepth = 0)
		{
			Check.Requires(buffer != null, "buffer");

			const int ReWriteLimiter = 1;
			if (recursionDepth > ReWriteLimiter)
			{
				throw new EWFDataError("unknown error: recursionDepth > 1, recursionDepth = " + recursionDepth);
			}
			if (buffer.Size > int.MaxValue)
			{
				throw new EWFDataError(offset, buffer.Size, "request length exceeds allowed maximum");
			}
			if (offset > MediaSize)
			{
				throw new EWFDataError(offset, buffer.Size, "request offset exceeds media size");
			}

			EWFPortion portion = GetPortionForWrite(offset);
			uint written = portion.Write(buffer, offset);
			ulong newOffset = offset + written;
			if (newOffset > MediaSize)
				MediaSize = newOffset;

			return buffer.Size - written > 0
				? written + WriteDataInternal(buffer.Slice(written), newOffset, recursionDepth + 1)
				: written;
		}

		/// <summary>
		/// A new portion is made only when the offset is exactly the end of the last portion, or
		/// zero with no portions; anything beyond that would leave a gap.
		/// </summary>
		private EWFPortion GetPortionForWrite(ulong offset)
		{
			var (previousPortion, portion) = FindPortion(offset);
			portion = ReassignPortionsIfLastNotFull(portion, ref previousPortion);

			if (portion == null)
			{
				if (previousPortion != null && offset > previousPortion.StartOffset + previousPortion.PortionMediaSize)
					throw new EWFDataError(offset, "request would result in a gap");
				else if (previousPortion == null && offset > 0)
					throw new EWFDataError(offset, "request would result in a gap");

				portion = CreateNewPortion();
			}

			return portion;
		}

		/// <summary>
		/// The whole request must lie within MediaSize before any portion is read; data spanning
		/// two portions takes one recursive call.
		/// </summary>
		private uint ReadDataInternal(Segment buffer, ulong offset, int recursionDepth = 0)
		{
			Check.Requires(buffer != null, "buffer");

			const int ReReadLimiter = 1;
			if (recursionDepth > ReReadLimiter)
			{
				throw new EWFDataError("unknown error: recursionDepth > 1, recursionDepth = " + recursionDepth);
			}
			if (buffer.Size > int.MaxValue)
			{
				throw new EWFDataError(offset, buffer.Size, "buffer length exceeds maximum");
			}
			if (offset + buffer.Size > MediaSize)
			{
				throw new EWFDataError(offset, buffer.Size, "request exceeds media size");
			}
			var (_, portionToRead) = FindPortion(offset);
			if (portionToRead == null)
			{
				throw new EWFDataError("portion does not exist");
			}
			uint readBytes = portionToRead.Read(buffer, offset);
			return buffer.Size - readBytes > 0
				? readBytes + ReadDataInternal(buffer.Slice(readBytes), offset + readBytes, recursionDepth + 1)
				: readBytes;
		}

		private ulong GetMediaOffsetInSegment(ulong mediaOffset) => mediaOffset - SegmentMediaDataStartOffset;
		/// <summary>
		/// Takes an image-wide offset and clips the buffer to the media left in this segment, so it
		/// can return fewer bytes than requested.
		/// </summary>
		public uint ReadData(Segment buffer, ulong offset)
		{
			Check.Requires(buffer != null, "buffer");

			ulong remainingSize = GetRemainingMediaSizeForRead(offset);
			ulong offsetInSegment = GetMediaOffsetInSegment(offset);
			uint bufferSize = (uint)Math.Min(buffer.Size, remainingSize);
			return ReadDataInternal(buffer.Slice(0, bufferSize), offsetInSegment);
		}
		/// <summary>
		/// Clips to the write budget of this segment; the caller has to carry any unwritten
		/// remainder to another segment.
		/// </summary>
		public uint WriteData(Segment buffer, ulong offset)
		{
			Check.Requires(buffer != null, "buffer");

			ulong remainingSize = GetRemainingMediaSizeForWrite(offset);
			ulong offsetInSegment = GetMediaOffsetInSegment(offset);
			uint bufferSize = (uint)Math.Min(buffer.Size, remainingSize);
			return WriteDataInternal(buffer.Slice(0, bufferSize), offsetInSegment);
		}
		public void Finalize(EWFVolumeSection volumeSection, IEnumerable<EWFSection> afterDataSections)
		{
			// The order matters: the last portion's table is finalized before the after-data
			// sections are chained behind the last section. The cache is unloaded even when a step
			// throws.
			try
			{
				UpdateDataSection(volumeSection);
				FinalizeLastPortion();
				FlushAfterDataSections(afterDataSections);
			}
			finally
			{
				__Io.ChunksOffsetsListProvider.UnloadCache();
			}
		}
		/// <summary>
		/// Does nothing when the segment has no data section.
		/// </summary>
		public void UpdateDataSection(EWFVolumeSection volumeSection) => __SectionList.FirstSectionOfType<EWFDataSection>()?.Import(volumeSection)?.Write(__Io);
		private void FinalizeLastPortion() => __PortionList.LastOrDefault()?.FinalizePortion();
		/// <summary>
		/// Each section is placed at the previous one's NextOffset, starting after the last listed
		/// section; these sections are written but not added to the section list.
		/// </summary>
		private void FlushAfterDataSections(IEnumerable<EWFSection> afterDataSections)
		{
			ulong nextOffset = __SectionList.Last().NextOffset;
			foreach (EWFSection section in afterDataSections)
			{
				section.SectionStart = nextOffset;
				section.Write(__Io);
				nextOffset = section.NextOffset;
			}
		}
		/// <summary>
		/// Zero when uncompressed; otherwise 0x200000 divided by the chunk size, for example 64 for
		/// 32768-byte chunks.
		/// </summary>
		private uint GetMaxParallelChunksInBlock()
		{
			if (__CompressionLevel == EWFCompressionLevel.None)
			{
				return 0;
			}
			return (uint)(0x200000 / __ChunkSize);
		}
		public EWFChunk GetLastChunkInLastPortion() => __PortionList.Last().GetLastChunk();
		/// <summary>
		/// A maximum of zero means unlimited. Otherwise the room left in the file, minus the
		/// metadata reserve, is rounded down to whole chunks. The bytes already held in a partial
		/// last chunk are then subtracted, and the media after the offset is added back because it
		/// can be overwritten. For 32768-byte chunks, 100000 bytes of room gives 98304; with
		/// MediaSize 50000, 17232 is subtracted, leaving 81072 plus the remaining media.
		/// </summary>
		public ulong GetRemainingMediaSizeForWrite(ulong mediaOffset)
		{
			ulong mediaOffsetInSegment = GetMediaOffsetInSegment(mediaOffset);
			if (mediaOffsetInSegment > MediaSize)
			{
				throw new EWFDataError("Cannot write over a gap");
			}
			if (__MaxSegmentSize <= 0)
			{
				return ulong.MaxValue;
			}

			ulong remainingMediaSize = MediaSize - mediaOffsetInSegment;
			long remainingFileSegSize = (long)(__MaxSegmentSize - (ulong)__Io.RawSize) -
				MaxAdditionalMetadataSize(__ChunkSize, this.ChunkCount);

			long extraDataInLastMedia = (long)MediaSize % __ChunkSize;

			if (remainingFileSegSize < __ChunkSize)
			{
				// When there is no room for a whole chunk, only the partial last chunk may be
				// completed (libewf reads every chunk but the image's last as full). With
				// 32768-byte chunks and MediaSize 50000, that is 15536 more bytes.
				if (extraDataInLastMedia > 0)
					return (__ChunkSize - (ulong)extraDataInLastMedia) + remainingMediaSize;

				return remainingMediaSize;
			}

			// Math.Max keeps a negative difference from turning into a huge unsigned value.
			return (ulong)Math.Max(remainingFileSegSize - (remainingFileSegSize % __ChunkSize) - extraDataInLastMedia, 0) + remainingMediaSize;
		}
		private ulong GetRemainingMediaSizeForRead(ulong mediaOffset) => MediaSize - GetMediaOffsetInSegment(mediaOffset);

		public void WriteVolume(EWFVolumeSection volume) => volume.Write(__Io);
		public void Dispose()
		{
			__Io.Dispose();
			__LastChunkCache.Dispose();
			__ReReadBuffer.Dispose();
		}
		/// <summary>
		/// Closes only the io; the cache and the re-read buffer stay allocated.
		/// </summary>
		internal void VeryDangerousCloseFileHandles()
		{
			__Io.Dispose();
		}
		public void RemoveCorruptionLastSection()
		{
			// Removes at most one trailing section: a corrupted sectors section, or a next section
			// on compressed images.
			if (__SectionList.Last() is EWFCorruptedSectorsSection || (__SectionList.Last() is EWFNextSection && __CompressionLevel != EWFCompressionLevel.None))
				__SectionList.Remove(__SectionList.Last());
		}
		public void RepairPortion(EWFSave save)
		{
			// Portions starting at or after the saved start are dropped from the end. Each one
			// removes the last three sections, matching the triple that CreateNewPortion appends.
			// MediaSize is then recomputed from the portions that remain.
			if (__CompressionLevel != EWFCompressionLevel.None)
			{
				//remove last portions of an incomplete save == parent (last save was not complete)
				for (int index = __PortionList.Count - 1; index >= 0 && GetPortionMediaOffset(__PortionList[index]) >= save.PortionStart; index--)
				{
					__SectionList.Remove(__SectionList.Last());
					__SectionList.Remove(__SectionList.Last());
					__SectionList.Remove(__SectionList.Last());
					__PortionList.Remove(__PortionList.Last());
					MediaSize = (ulong)__PortionList.Sum(portion => (decimal)portion.PortionMediaSize);
				}
			}
			// When no remaining portion reaches the saved start and offsets were saved, a fresh
			// portion is created and rebuilt from the save.
			if (__PortionList.All(portion => GetPortionMediaOffset(portion) < save.PortionStart) && save.ChunksOffsets != null)
				CreateNewPortion().RepairPortion(save); // everything cut out ( new save base)
		}
		/// <summary>
		/// Uncompressed images cut at the last portion and save its media size. Compressed ones cut
		/// at the last portion starting below size and save size minus that start: with portions of
		/// 100 and 200 and size 250, that is start 100 and size 150. With no portion the save is
		/// empty.
		/// </summary>
		public EWFSave GetEWFSave(ulong size)
		{
			EWFPortion cutPortion = null;
			if (__CompressionLevel == EWFCompressionLevel.None)
			{
				cutPortion = __PortionList.LastOrDefault();
			}
			else
			{
				cutPortion = __PortionList.LastOrDefault(p => GetPortionMediaOffset(p) < size);  //get last portion start < size limit
			}
			if (cutPortion == null)
				return new EWFSave();
			var chunkOffsets = GetChunksOffsets(cutPortion);
			EWFSave resultingLastSave = new()
			{
				ChunksOffsets = chunkOffsets,
				PortionStart = GetPortionMediaOffset(cutPortion),
				PortionSize = __CompressionLevel == EWFCompressionLevel.None ? cutPortion.PortionMediaSize : size - GetPortionMediaOffset(cutPortion), // media len for None compression, position in final segment for others
				LastChunkCache = Common.Helper.GetByteArray(this.__LastChunkCache.Data),
			};
			return resultingLastSave;
		}

		/// <summary>
		/// With data in the last-chunk cache the table's offsets are returned as they are.
		/// Otherwise a copy is made and the portion's written length is appended as a closing
		/// offset. A missing table gives an empty list.
		/// </summary>
		private IReadOnlyList<uint> GetChunksOffsets(EWFPortion portion)
		{
			var chunkOffsetsSection = portion?.Table?.ChunksOffsets;
			if (chunkOffsetsSection == null)
				return new List<uint>();
			if (__LastChunkCache.Length != 0)
				return chunkOffsetsSection.Chunks;

			var resultList = new List<uint>();
			for (int index = 0; index < chunkOffsetsSection.Chunks.Count; index++)
			{
				resultList.Add(chunkOffsetsSection.Chunks[index]);
			}
			resultList.Add((uint)portion.WrittenLenght);
			return resultList;
		}
		/// <summary>
		/// Sums the sizes of the portions before the given one; a portion not in the list yields
		/// the total of all portions.
		/// </summary>
		private ulong GetPortionMediaOffset(EWFPortion portion)
		{
			ulong mediaOffset = 0;
			foreach (EWFPortion currentPortion in __PortionList)
			{
				if (currentPortion == portion)
				{
					break;
				}
				mediaOffset += currentPortion.PortionMediaSize;
			}
			return mediaOffset;
		}
		public void Flush() => __Io.Flush();
	}
}
