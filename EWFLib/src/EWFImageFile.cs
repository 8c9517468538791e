/*
 * Presents an EWF image, possibly spread across several segment files, as one flat media address
 * space that can be read and written by offset. It keeps an ordered list of segments from a
 * segments factory. It also keeps a list of sections written after the media data, such as digest,
 * hash, error2, done and, for L01 images, ltree. Reads and writes pass through Io, which splits a
 * request into pieces served by whichever segment covers each media offset. A write past the last
 * segment's capacity closes that segment with a "next" section and appends a new one. Writes and
 * setters raise a dirty flag, and FinalizeFile, run from Repair and Dispose, rewrites volume sizes
 * and trailing sections only while that flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATADevices.EWFImageFile;
using Common;
using EWFLib.DataSources;
using EWFLib.Exceptions;
using EWFLib.L01;
using EWFLib.L01.Sections;
using EWFLib.Sections;

namespace EWFLib
{
    public class EWFImageFile: IDisposable, IDataSource, IFlushable
    {
        public EWFLib.L01.L01LogicalFacade Logical { get; }

        public const string EWF_VERSION_TORVIRIX_SIGNATURE = "TorvirixIF{0}";
        public const string EWF_VERSION_TORVIRIX_SIGNATURE_REGEX = @"Torvirix\s*IF\s*([0-9.]+)";
        
        private readonly SegmentList __Segments;
        private readonly EWFSegmentsFactory __SegmentsFactory;
        private readonly AfterDataSectionList __AfterDataSections;
        private bool __IsDirty;

        /// <summary>
        /// Logical is only created when the after-data sections contain an ltree section, using the
        /// first volume section's bytes per sector; otherwise it stays null, which FinalizeFile
        /// handles with a null-conditional call.
        /// </summary>
        private EWFImageFile(
            SegmentList segments, 
            EWFSegmentsFactory segmentsFactory,
            AfterDataSectionList afterDataSections
        )
        {
            __Segments = segments;
            __AfterDataSections = afterDataSections;
            __SegmentsFactory = segmentsFactory;
            if (__AfterDataSections.FirstOrDefault(s => s is EWFLtreeSection) is EWFLtreeSection ltree)
                Logical = new EWFLib.L01.L01LogicalFacade(
                    (int) __Segments.SectionsOfType<EWFVolumeSection>().FirstOrDefault().BytesPerSector
                    , this, ltree
                );
        }

        /// <summary>
        /// Volume-derived properties read the first volume section and fall back to 0, no flags,
        /// Removable or None when there is none.
        /// </summary>
        public uint SectorsPerChunk => __Segments.FirstSectionOfType<EWFVolumeSection>()?.SectorsPerChunk ?? 0;

        public EWFMediaFlags MediaFlags => __Segments.SectionsOfType<EWFVolumeSection>().FirstOrDefault()?.MediaFlags ?? (EWFMediaFlags)0;

        public EWFMediaType MediaType => __Segments.SectionsOfType<EWFVolumeSection>().FirstOrDefault()?.MediaType ?? EWFMediaType.Removable;

        public EWFCompressionLevel CompressionLevel => __Segments.SectionsOfType<EWFVolumeSection>().FirstOrDefault()?.CompressionLevel ?? EWFCompressionLevel.None;

        internal EWFLtreeSection Ltree => __AfterDataSections.SectionsOfType<EWFLtreeSection>().FirstOrDefault();
        
        public EWFType Type => __SegmentsFactory.Type;
        
        /// <summary>
        /// The getter prefers the digest section's MD5 when both sections exist, else whichever
        /// exists, else an empty array. The setter creates any missing digest or hash section,
        /// stores the same value in both and marks the image dirty so they are written on finalize.
        /// </summary>
        public byte[] Md5Hash
        {
            get
            {                
                var digestSection = __AfterDataSections.SectionsOfType<EWFDigestSection>().FirstOrDefault();
                var hashSection = __AfterDataSections.SectionsOfType<EWFHashSection>().FirstOrDefault();
                
                if (digestSection != null && hashSection != null)
                {
                    var md5Digest = digestSection.Md5;
                    var md5Hash = hashSection.Md5;
                    Helper.ByteArrayCompare(md5Digest, md5Hash);
                    return md5Digest;
                }

                if (digestSection != null)
                {
                    return digestSection.Md5;
                }

                if (hashSection != null)
                {
                    return hashSection.Md5;
                }

                return Enumerable.Empty<byte>().ToArray();
            }
            set
            {
                Check.Requires(value != null, "value");
                var digestSection = __AfterDataSections.SectionsOfType<EWFDigestSection>().FirstOrDefault();
                if (digestSection == null)
                {
                    digestSection = EWFSection.MakeWithoutDimensions<EWFDigestSection>(SectionType.Digest);
                    __AfterDataSections.Add(digestSection);
                }

                if (digestSection != null)
                {
                    digestSection.Md5 = value;
                }
                
                var hashSection = __AfterDataSections.SectionsOfType<EWFHashSection>().FirstOrDefault();
                if (hashSection == null)
                {
                    hashSection = EWFSection.MakeWithoutDimensions<EWFHashSection>(SectionType.Hash);
                    __AfterDataSections.Add(hashSection);
                }

                if (hashSection != null)
                {
                    hashSection.Md5 = value;
                }

                __IsDirty = true;
            }
        }

        /// <summary>
        /// SHA-1 lives only in the digest section; the setter creates that section on first use and
        /// marks the image dirty.
        /// </summary>
        public byte[] Sha1Hash
        {
            get
            {
                var digestSection = __AfterDataSections.SectionsOfType<EWFDigestSection>().FirstOrDefault();
                if (digestSection != null)
                {
                    return digestSection.Sha1;
                }

                return Enumerable.Empty<byte>().ToArray();
            }
            set
            {
                Check.Requires(value != null, "value");
                var digestSection = __AfterDataSections.SectionsOfType<EWFDigestSection>().FirstOrDefault();
                if (digestSection == null)
                {
                    digestSection = EWFSection.MakeWithoutDimensions<EWFDigestSection>(SectionType.Digest);
                    __AfterDataSections.Add(digestSection);
                }

                digestSection.Sha1 = value;

                __IsDirty = true;
            }
        }
        
        /// <summary>
        /// Header-derived properties read the first header section found in the segments and return
        /// an empty string when there is none.
        /// </summary>
        public string CaseNumber => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.CaseNumber ?? "";

        public string Description => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.Description ?? "";

        public string EvidenceNumber => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.EvidenceNumber ?? "";

        public string ExaminerName => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.ExaminerName ?? "";

        public string Notes => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.Notes ?? "";

        public string AcquiryOs => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.AcquiryOs ?? "";

        public string Model => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.Model ?? "";

        public string Serial => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.Serial ?? "";
        
        public string Version => __Segments.SectionsOfType<EWFHeaderSection>().FirstOrDefault()?.Version ?? "";

        public ulong MediaSize => __Segments?.MediaSize ?? 0UL;

        internal List<EWFSegment> Segments => __Segments.ToList();

        /// <summary>
        /// Looks in the segments before the after-data sections; First throws when neither holds a
        /// done section.
        /// </summary>
        internal EWFDoneSection DoneSection =>
            __Segments.SectionsOfType<EWFDoneSection>().Concat(__AfterDataSections.SectionsOfType<EWFDoneSection>())
                .First();

        public bool IsUnknownFormat => __SegmentsFactory.IsUnknownFormat;
        
        /// <summary>
        /// Both error properties read the first error2 section and yield 0 or an empty sequence
        /// when none exists.
        /// </summary>
        public int WriteErrorsCounts => (int) (__AfterDataSections.SectionsOfType<EWFError2Section>().FirstOrDefault()?.NumberOfEntires ?? 0);
        
        public IEnumerable<Tuple<uint, uint>> WriteErrors => __AfterDataSections.SectionsOfType<EWFError2Section>().FirstOrDefault()?.Entries ?? Enumerable.Empty<Tuple<uint, uint>>().ToList(); 
        
        /// <summary>
        /// Opens a path by wrapping a native data source factory in a caching factory and
        /// delegating to the factory overload.
        /// </summary>
        public static EWFImageFile OpenExisting(
            string filepath,
            ILongOperationThread longOperation,
            bool isReadOnly = false,
            ulong segmentSize = 0UL
        ) => OpenExisting(
            new DataSourceWithCacheFactory(
                new NativeDataSourceFactory(filepath)
            ), longOperation, isReadOnly, segmentSize
        );
        
        /// <summary>
        /// If reading the segments throws, TryOrDispose disposes the segments factory before the
        /// exception propagates; on success the new image owns the factory.
        /// </summary>
        public static EWFImageFile OpenExisting(
            IEWFDataSourceFactory dataSourceFactory,
            ILongOperationThread longOperation,
            bool isReadOnly = false,
            ulong segmentSize = 0UL
        )
        {
            var segmentsFactory = new EWFSegmentsFactory(dataSourceFactory, null, segmentSize);
            return segmentsFactory.TryOrDispose(
                () =>
                {
                    var (segments, afterDataSections) = segmentsFactory.ReadSegments(isReadOnly, longOperation);
                    return new EWFImageFile(segments, segmentsFactory, afterDataSections);
                }
            );
        }

        public ulong SegmentSize
        {
            get => __SegmentsFactory.MaxSegmentSize;
            set => __SegmentsFactory.MaxSegmentSize = value;
        }

        /// <summary>
        /// Parameters are checked before any file is touched. The image starts dirty, so disposing
        /// it finalizes the file even when no data was written. A failure while building the first
        /// segment disposes the factory.
        /// </summary>
        public static EWFImageFile CreateNew(EWFImageFileCreateParams parameters)
        {
            CheckParams(parameters);
            var dataSourceFactory = new DataSourceWithCacheFactory(new NativeDataSourceFactory(parameters.Filepath));
            var segmentsFactory = new EWFSegmentsFactory(dataSourceFactory,
                parameters.MaxPortionMediaDataSize, parameters.SegmentSize
            );
            return segmentsFactory.TryOrDispose(
                () =>
                {
                    var firstSegment = segmentsFactory.CreateFirstSegment(
                        parameters
                    );
                    var afterDataSections = CreateAfterDataSections(dataSourceFactory.Type);

                    return new EWFImageFile(
                        new SegmentList()
                        {
                            firstSegment,
                        },
                        segmentsFactory,
                        afterDataSections
                    ) {__IsDirty = true};
                }
            );
        }

        /// <summary>
        /// Every new image gets a data and a done section; an ltree section is added only for the
        /// L01 type.
        /// </summary>
        private static AfterDataSectionList CreateAfterDataSections(EWFType type)
        {
            AfterDataSectionList afterDataSections = new AfterDataSectionList
            {
                EWFSection.MakeWithoutDimensions<EWFVolumeDataSection>(SectionType.Data),
                EWFSection.MakeWithoutDimensions<EWFDoneSection>(SectionType.Done)
            };

            if (type == EWFType.L01)
            {
                afterDataSections.Add(
                    EWFSection.MakeWithoutDimensions<EWFLtreeSection>(SectionType.Ltree)
                );
            }

            return afterDataSections;
        }

        /// <summary>
        /// Removes the first digest and the first hash section when present.
        /// </summary>
        public void ClearHashes()
        {
            var digestSection = __AfterDataSections.SectionsOfType<EWFDigestSection>().FirstOrDefault();
            if (digestSection != null)
            {
                __AfterDataSections.Remove(digestSection);
            }
                
            var hashSection = __AfterDataSections.SectionsOfType<EWFHashSection>().FirstOrDefault();
            if (hashSection != null)
            {
                __AfterDataSections.Remove(hashSection);
            }
        }

        /// <summary>
        /// First removes the corrupt last section of the first corrupt segment. For compressed
        /// images it then drops segments after the saved one, e.g. with 5 segments and
        /// SegmentNumber 2 the loop removes two, leaving indexes 0 to 2. Next it trims and repairs
        /// the saved segment. It adds the default E01 trailing sections if no done section remains,
        /// then marks the image dirty and finalizes.
        /// </summary>
        public void Repair(EWFSave save)
        {
            if (IsCorrupt)
            {
                __Segments.FirstOrDefault(segment => segment.IsCorrupt)
                    ?.RemoveCorruptionLastSection();
            }
            
            if (CompressionLevel != EWFCompressionLevel.None)
            {
                for (int idx = __Segments.Count - 1; idx > save.SegmentNumber; idx--)
                {
                    __Segments.Remove(__Segments.Last());
                }
            }
            
            __Segments[save.SegmentNumber].RemoveCorruptionLastSection();
            __Segments[save.SegmentNumber].RepairPortion(save);

            if (!__AfterDataSections.Any(section => section is EWFDoneSection))
            {
                __AfterDataSections.AddRange(CreateAfterDataSections(EWFType.E01));
            }
                
            __IsDirty = true;
            
            FinalizeFile();
        }

        /// <summary>
        /// Uncompressed images use the last segment; compressed ones use the last segment whose
        /// media data starts below size. The segment receives a size relative to its own start,
        /// e.g. size 1000 with a start of 600 gives 400. The returned save records that segment's
        /// index for Repair, or is default when no segment matches.
        /// </summary>
        public EWFSave GetEWFSave(ulong size)
        {
            var segment = 
                CompressionLevel == EWFCompressionLevel.None ? __Segments.LastOrDefault() : __Segments.LastOrDefault(s => s.SegmentMediaDataStartOffset < size);
            if (segment == null)
            {
                return default;
            }

            var repairData = segment.GetEWFSave(size - segment.SegmentMediaDataStartOffset);
            repairData.SegmentNumber = __Segments.IndexOf(segment);
            return repairData;
        }

        /// <summary>
        /// Each listed text field of the create parameters must be non-null.
        /// </summary>
        private static void CheckParams(EWFImageFileCreateParams prms)
        {
            Check.NotNull(prms.Filepath);
            Check.NotNull(prms.CaseNumber);
            Check.NotNull(prms.Description);
            Check.NotNull(prms.EvidenceNumber);
            Check.NotNull(prms.ExaminerName);
            Check.NotNull(prms.Notes);
            Check.NotNull(prms.AcquiryOS);
            Check.NotNull(prms.Model);
            Check.NotNull(prms.Serial);
        }

        /// <summary>
        /// Does nothing while the image is clean. The logical facade is disposed before the
        /// after-data sections are reordered and written. The sector count is MediaSize divided by
        /// the type's bytes per sector, e.g. 1,048,576 bytes at 512 gives 2048. The volume is
        /// written to the first segment, every segment's data section is updated, and the last
        /// segment receives the trailing sections.
        /// </summary>
        private void FinalizeFile()
        {
            if (!__IsDirty)
                return;
            
            Logical?.Dispose();

            __AfterDataSections.AdjustOrder();

            var volumeSection = __Segments.FirstSectionOfType<EWFVolumeSection>();
            volumeSection.UpdateMediaDataSize(
                (uint)__Segments.ChunkCount,
                (long) (__Segments.MediaSize / (ulong)__SegmentsFactory.Type.BytesPerSectorInVolumeDataSection)
            );

            __Segments.First().WriteVolume(volumeSection);
            __Segments.ForEach(segment => segment.UpdateDataSection(volumeSection));
            __Segments.Last().Finalize(volumeSection, __AfterDataSections);
        }

        /// <summary>
        /// A zero length returns 0 without looking up any segment.
        /// </summary>
        public int ReadData(Segment buffer, ulong offset, uint length)
        {
            Check.Requires(buffer != null, "buffer");
            if (length == 0)
                return 0;
            return Io(buffer, offset, length, ReadIteration);
        }

        /// <summary>
        /// Reads as much of the slice as the segment covering mediaOffset can supply and returns
        /// that count, which can be smaller than the slice.
        /// </summary>
        private uint ReadIteration(
            Segment src,
            ulong mediaOffset
        )
        {
            var segmentForRead = GetSegmentForRead(mediaOffset);
            return segmentForRead.ReadData(src, mediaOffset);
        }

        /// <summary>
        /// An offset beyond the end of every segment throws EWFException.
        /// </summary>
        private EWFSegment GetSegmentForRead(ulong mediaOffset)
        {
            return FindSegmentForOffset(mediaOffset)
                ?? throw new EWFException($"offset {mediaOffset} is out of bounds");
        }

        private delegate uint IterationDelegate(
            Segment src,
            ulong mediaOffset
        );

        /// <summary>
        /// The image is marked dirty before the length check, so even a zero-length write causes
        /// finalization on dispose.
        /// </summary>
        public int WriteData(Segment buffer, ulong offset, uint length)
        {
            Check.Requires(buffer != null, "buffer");
            __IsDirty = true;
            if (length == 0)
                return 0;
            return Io(buffer, offset, length, WriteIteration);
        }

        private uint WriteIteration(
            Segment src,
            ulong mediaOffset
        )
        {
            var segmentForWrite = GetSegmentForWrite(mediaOffset);
            return segmentForWrite.WriteData(src, mediaOffset);
        }

        /// <summary>
        /// An offset beyond all segments falls to the last one, which is how appending works. When
        /// that segment has no room left at the offset, it is closed with a next section and a new
        /// segment starting at the current MediaSize is appended and returned.
        /// </summary>
        private EWFSegment GetSegmentForWrite(ulong mediaOffset)
        {
            var ewfSegment = FindSegmentForOffset(mediaOffset) ?? __Segments.Last();
            if (ewfSegment.GetRemainingMediaSizeForWrite(mediaOffset) > 0)
                return ewfSegment;

            var volumeSection = __Segments.SectionsOfType<EWFVolumeSection>().First();
            ewfSegment.Finalize(volumeSection, new[] { EWFSection.MakeWithoutDimensions<EWFNextSection>(SectionType.Next) });

            var nextSegment = __SegmentsFactory.CreateSegment(__Segments, MediaSize);
            __Segments.Add(nextSegment);
            return nextSegment;
        }

        /// <summary>
        /// Picks the first segment whose end lies past the offset, e.g. with segments covering
        /// [0,100) and [100,250), offset 100 selects the second and offset 250 finds none.
        /// </summary>
        private EWFSegment FindSegmentForOffset(ulong offsetInImage)
        {
            return __Segments.FirstOrDefault(segment => segment.SegmentMediaDataStartOffset + segment.MediaSize > offsetInImage);
        }
        
        /// <summary>
        /// Each pass gives the delegate the rest of the buffer and the matching media offset, e.g.
        /// for length 300, if the first call handles 120 bytes the next gets a 180-byte slice
        /// starting 120 bytes further in both the buffer and the media.
        /// </summary>
        private static int Io(Segment buffer, ulong mediaOffset, uint length, IterationDelegate io)
        {
            uint bytesCount = 0;
            while (bytesCount < length)
            {
                var bytesRead = io(buffer.Slice(bytesCount, length - bytesCount), mediaOffset + bytesCount);
                bytesCount += bytesRead;
            }

            return (int) bytesCount;
        }
        
        /// <summary>
        /// Only the last segment's state is consulted.
        /// </summary>
        public bool IsCorrupt => __Segments.Last().IsCorrupt;

        /// <summary>
        /// Creates the error2 section on first use, then appends the range and marks the image
        /// dirty.
        /// </summary>
        public void AppendWriteError(uint startSector, uint sectorsCount)
        {
            var error2Section = __AfterDataSections.SectionsOfType<EWFError2Section>().FirstOrDefault();
            if (error2Section == null)
            {
                __AfterDataSections.Add(
                    error2Section = EWFSection.MakeWithoutDimensions<EWFError2Section>(SectionType.Error2)
                );
            }

            error2Section.AddEntry(startSector, sectorsCount);

            __IsDirty = true;
        }

        public ulong Size => MediaSize;

        public bool IsReadOnly => false;
        
        /// <summary>
        /// Finalization runs first. The finally block then disposes every segment, swallowing each
        /// segment's exception so the remaining ones are still disposed, and then disposes the
        /// factory. An exception from FinalizeFile still propagates after that cleanup.
        /// </summary>
        public void Dispose()
        {
            try
            {
                FinalizeFile();
            }
            finally
            {
                __Segments.ForEach(segment =>
                {
                    try
                    {
                        segment.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                });
                __SegmentsFactory.Dispose();
            }
        }

        /// <summary>
        /// Ignores each segment's exception so every segment is visited, then empties the list, so
        /// a later Dispose has no segments left to dispose.
        /// </summary>
        public void VeryDangerousCloseFileHandles()
        {
            __Segments.ForEach(
                segment =>
                {
                    try
                    {
                        segment.VeryDangerousCloseFileHandles();
                    }
                    catch (Exception)
                    {
                    }
                }
            );
            __Segments.Clear();
        }

        /// <summary>
        /// Flushes segments in list order; an exception from one stops the rest.
        /// </summary>
        public void Flush()
        {
            __Segments.ForEach(
                segment => segment.Flush()
            );
        }

        /// <summary>
        /// Wraps the raw pointer in a Segment of byteCount bytes and discards the returned count;
        /// Write does the same for writing.
        /// </summary>
        public void Read(nint destination, uint byteCount, ulong dataOffset)
        {
            ReadData(new Segment(destination, byteCount, false), dataOffset, byteCount);
        }

        public void Write(nint source, uint byteCount, ulong dataOffset)
        {
            WriteData(new Segment(source, byteCount, false), dataOffset, byteCount);
        }
    }
}
