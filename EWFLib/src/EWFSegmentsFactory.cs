/*
 * Opens, checks and parses the segment files of an EWF image one after another, and creates new
 * segment files when an image is written. Each segment gets its own EWFFileIo, built from the
 * data-source factory and a buffer pool that the whole factory shares and Dispose releases.
 * Reading validates the fixed header and parses sections in layout order. It then splits off the
 * sections that follow the last table2 section and wraps the rest in an EWFSegment, whose media
 * offset is the total media size of the earlier segments. Reading also updates IsUnknownFormat and
 * MaxSegmentSize as side effects.
 */
using ATADevices.EWFImageFile;
using Common;
using EWFLib.DataSources;
using EWFLib.Exceptions;
using EWFLib.Sections;
using EWFLib.Sections.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace EWFLib;

internal class EWFSegmentsFactory(IEWFDataSourceFactory dataSourceFactory, uint? maxPortionMediaSize, ulong maxSegmentSize) : IDisposable {
    private readonly IEWFDataSourceFactory __DataSourceFactory = dataSourceFactory;
    private readonly uint? __MaxPortionMediaSize = maxPortionMediaSize;

    /// <summary>
    /// These are the ten bytes written after the signature. Bytes 6 and 7 hold the segment number
    /// (index + 1) as a little-endian 16-bit value; for example, index 299 gives 300 = 0x012C,
    /// stored as 0x2C, 0x01.
    /// </summary>
    private static byte[] __GetEWFFileHeaderEnd(uint segmentIndex) =>
        [0x09, 0x0d, 0x0a, 0xff, 0x00, 0x01, (byte)(segmentIndex + 1), (byte)((segmentIndex + 1) >> 8), 0x00, 0x00];

    /// <summary>
    /// Starts as the constructor value. ReadSegments replaces it with the largest raw file size
    /// seen when an image has two or more segments, and CreateSegment passes the current value to
    /// new segments.
    /// </summary>
    internal ulong MaxSegmentSize { get; set; } = maxSegmentSize;
    public EWFType Type => __DataSourceFactory.Type;
    private readonly EWFBufferPool __BufferPool = new EWFBufferPool();

    /// <summary>
    /// Once any parsed section reports an unknown format, this stays true for the rest of the
    /// factory's life, across all later segments.
    /// </summary>
    public bool IsUnknownFormat { get; private set; }
    #region ------------------------------------------  Reading segments  ------------------------------------------ //

    /// <summary>
    /// Reads the 13-byte header from offset 0. It requires the signature bytes at the start, a
    /// 16-bit segment number at offset 9 equal to segmentIndex + 1 (segment 0 carries 1), and a
    /// zero 16-bit field at offset 11. Any mismatch throws EWFVerificationException.
    /// </summary>
    public static void ValidateSegmentHeader(EWFFileIo io, uint segmentIndex) {
        io.Position = 0;
        using var fileHeader = io.AllocateReadRaw(13);
        var signatureExpected = Encoding.UTF8.GetBytes(io.Type.Signature);
        if (!Helper.GetByteArray(fileHeader, (uint)signatureExpected.Length).SequenceEqual(signatureExpected))
            throw new EWFVerificationException(EWFHelper.ErrorMsg("invalid segment file header", nameof(ValidateSegmentHeader)));
        if (Marshal.ReadInt16(fileHeader.Data, 9) != segmentIndex + 1)
            throw new EWFVerificationException(EWFHelper.ErrorMsg($"not {segmentIndex}th segment file", nameof(ValidateSegmentHeader)));
        if (Marshal.ReadInt16(fileHeader.Data, 11) != 0)
            throw new EWFVerificationException(EWFHelper.ErrorMsg("invalid segment file header", nameof(ValidateSegmentHeader)));
    }

    /// <summary>
    /// Rewinds to 0, writes the signature and then the header tail, and returns the resulting
    /// position, which callers use as the start of the first section.
    /// </summary>
    private static ulong WriteSegmentHeader(EWFFileIo io, uint segmentIndex) {
        io.Position = 0;
        using var signature = EWFHelper.GetSegment(Encoding.UTF8.GetBytes(io.Type.Signature));
        using var fileHeaderEnd = EWFHelper.GetSegment(__GetEWFFileHeaderEnd(segmentIndex));
        io.WriteRaw(signature);
        io.WriteRaw(fileHeaderEnd);
        return io.Position;
    }

    /// <summary>
    /// Opens segment sources from index 0 upward and parses each one until a segment ends the
    /// image. Returns all segments plus the after-data sections of the last segment read.
    /// </summary>
    public (SegmentList segmentsList, AfterDataSectionList afterDataSectionList) ReadSegments(bool isReadOnly, ILongOperationThread longOperation) {
        uint segmentIndex = 0;
        var currentFileSize = 0UL;
        var segments = new SegmentList();
        var maxFileSize = (ulong)0;
        try {
            // подсчет количества сегментов
            var count = CalculateSegmentsCount();

            // забираем сегменты один за другим
            while (true) {
                var dataSource = __DataSourceFactory.Open((int)segmentIndex, isReadOnly);
                var io = new EWFFileIo(dataSource, __BufferPool, __DataSourceFactory.Type);
                // Each segment reports into its share of overall progress. For example, with 4
                // files, segment 1 reports into 25..50.
                var longOperationSlice = new LongOperationSlice(longOperation, (int)Math.Round((double)segmentIndex / count * 100), (int)Math.Round((double)(segmentIndex + 1) / count * 100));

                // currentFileSize is the media offset where this segment's data begins, which is
                // the summed media size of the earlier segments.
                var (segment, afterDataSectionList) = io.TryOrDispose(() => ParseSegment(io, segmentIndex, currentFileSize, longOperationSlice));

                // смотрим расширенный размер сегмента
                maxFileSize = Math.Max(io.RawSize, maxFileSize);
                currentFileSize += segment.MediaSize;

                // формируем список
                segments.Add(segment);

                // проверяем не был ли результат - последним сегментом
                if (afterDataSectionList.Count > 0 && afterDataSectionList.Last() is not EWFNextSection ||
                    segment.IsCorrupt ||
                    longOperation.IsAborted)
                {
                    // Only two or more segments let the largest raw size replace MaxSegmentSize; a
                    // single-segment image keeps the constructor value.
                    if (segments.Count > 1) {
                        MaxSegmentSize = maxFileSize;
                    }

                    return (segments, afterDataSectionList);
                }

                // Reached only when the after-data list is empty or ends in a next section, the
                // segment is not corrupt and the operation is not aborted.
                segmentIndex++;
            }
        } catch (Exception) {
            // Disposes every segment already collected, swallowing errors so each one gets its
            // turn, then rethrows the original exception.
            segments.ForEach(it => Try(it.Dispose));
            throw;
        }
    }

    /// <summary>
    /// Counts data sources present at consecutive indexes from 0, stopping at the first gap. The
    /// count only divides progress.
    /// </summary>
    private int CalculateSegmentsCount() {
        var count = 0;
        while (__DataSourceFactory.Exists(count)) {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Validates the header and parses all sections. It takes the compression level from the first
    /// volume-data section, or None if there is none, and builds the segment at the given media
    /// offset.
    /// </summary>
    private (EWFSegment segment, AfterDataSectionList resultAfterDataSectionList) ParseSegment(EWFFileIo io, uint segmentIndex, ulong currentFileSize, ILongOperationThread longOperation) {
        ValidateSegmentHeader(io, segmentIndex);

        // парсим все секции
        var sectionList = ParseSections(io, longOperation);
        var compressionLevel = EWFCompressionLevel.None;

        // ищем секции с данными, чтобы определить уровень компрессии
        if (sectionList.SectionsOfType<EWFVolumeDataSection>().FirstOrDefault() is { } dataSection) {
            compressionLevel = (EWFCompressionLevel)dataSection.Properties.CompressionLevel;
        }

        // Must run before the segment is built, because when a table2 section exists it removes
        // the trailing sections from sectionList, so the segment never holds them.
        var resultAfterDataSectionList = GetAfterDataSections(sectionList);

        var segment = new EWFSegment(sectionList, compressionLevel, currentFileSize, io, MaxSegmentSize, __MaxPortionMediaSize);

        longOperation.Progress = 100;
        return (segment, resultAfterDataSectionList);
    }

    /// <summary>
    /// Returns an empty list when the segment ends in a next section or a corrupted-sectors marker.
    /// Otherwise it moves the sections after the last table2 out of sectionList. With no table2, it
    /// copies just the last section, which then also stays in sectionList.
    /// </summary>
    private static AfterDataSectionList GetAfterDataSections(SectionList sectionList) {
        var result = new AfterDataSectionList();
        var lastSection = sectionList.Last();

        // сохраняем все секции после section data
        if (lastSection is not (EWFNextSection or EWFCorruptedSectorsSection)) {
            if (sectionList.SectionsOfType<EWFTable2Section>().Any()) {
                // разделяем секции по table2
                result.AddRange(sectionList.SplitAfterLast<EWFTable2Section>());
            } else {
                result.Add(lastSection);
            }
        }

        return result;
    }

    /// <summary>
    /// Creates source 0 and writes the file header, then header2, a copy of header2, header and
    /// volume sections back to back, each starting at the previous section's NextOffset. The
    /// segment starts at media offset 0 and takes its size limits from prms.
    /// </summary>
    public EWFSegment CreateFirstSegment(EWFImageFileCreateParams prms) {
        var dataSource = __DataSourceFactory.Create(0);
        var io = new EWFFileIo(dataSource, __BufferPool, __DataSourceFactory.Type);

        return io.TryOrDispose(() => {
            var sectionList = new SectionList();
            io.InitializeBuffers(1024);
            var headerSectionOffset = WriteSegmentHeader(io, 0);

            var sectionHeader2 = EWFSection.MakeWithoutDimensions<EWFHeaderSection>(SectionType.Header2, 0);
            var sectionHeader2Copy = EWFSection.MakeWithoutDimensions<EWFHeaderSection>(SectionType.Header2, 0);
            var sectionHeader = EWFSection.MakeWithoutDimensions<EWFHeaderSection>(SectionType.Header, 0);
            FillHeaderSections(prms, Type, sectionHeader2, sectionHeader2Copy, sectionHeader);

            sectionHeader2.SectionStart = headerSectionOffset;
            sectionHeader2.Write(io);

            sectionHeader2Copy.SectionStart = sectionHeader2.NextOffset;
            sectionHeader2Copy.Write(io);

            sectionHeader.SectionStart = sectionHeader2Copy.NextOffset;
            sectionHeader.Write(io);

            var sectionVolume = EWFSection.MakeWithoutDimensions<EWFVolumeSection>(SectionType.Volume, sectionHeader.NextOffset);
            sectionVolume.Fill((int)prms.SectorsPerChunk, this.Type.BytesPerSectorInVolumeDataSection, (byte)prms.CompressionLevel, (byte)prms.MediaType, (byte)prms.MediaFlags);
            sectionVolume.Write(io);

            sectionList.Add(sectionHeader2);
            sectionList.Add(sectionHeader2Copy);
            sectionList.Add(sectionHeader);
            sectionList.Add(sectionVolume);

            return new EWFSegment(sectionList, prms.CompressionLevel, 0, io, prms.SegmentSize, prms.MaxPortionMediaDataSize);
        });
    }

    private static void FillHeaderSections(EWFImageFileCreateParams prms, EWFType type, EWFHeaderSection header2, EWFHeaderSection header2Copy, EWFHeaderSection header) {
        // Builds the application version from a fixed prefix plus the major and minor version
        // parts; for example, version 3.7 gives the prefix followed by 3.7.
        var appOsVersion = $"TorvirixIF{$"{@prms.InsightVersion.Major}.{@prms.InsightVersion.Minor}"}";

        // All three header sections receive the image type and identical field values.
        var sectionHeaderList = new List<EWFHeaderSection> { header2, header2Copy, header };
        foreach (var it in sectionHeaderList) {
            it.ImageType = type;
            it.Fill(@prms.CaseNumber, @prms.Description, @prms.EvidenceNumber, @prms.ExaminerName, @prms.Notes, @prms.AcquiryOS, appOsVersion, @prms.Model, @prms.Serial);
        }
    }

    /// <summary>
    /// Reads sections in sequence, passing each read the previous section, until a done or next
    /// section, end of file or abort. If the position after a read differs from that section's
    /// NextOffset, it throws a layout error.
    /// </summary>
    private SectionList ParseSections(EWFFileIo io, ILongOperationThread longOperation) {
        var sectionList = new SectionList();
        EWFSection? section = null;

        do {
            try {
                // Progress is the byte position as a percentage of the raw size; for example,
                // position 512 of 2048 gives 25.
                longOperation.Progress = (int)Math.Round(io.Position * 100.0 / io.RawSize);
                section = EWFSection.ReadParseSection(io, sectionList.LastOrDefault(), out var isUnknownFormat);

                if (!IsUnknownFormat && isUnknownFormat) {
                    IsUnknownFormat = true;
                }
            } catch (EWFParseException) {
                // Parse errors propagate unchanged; only other failures may become a
                // corrupted-sectors marker below.
                throw;
            } catch {
                // At this point section still holds the last section read successfully. After a
                // table2, volume or data section, a marker is appended at its NextOffset and
                // parsing stops with what was read so far.
                if (section is EWFTable2Section or EWFVolumeSection or EWFDataSection) {
                    section = new EWFCorruptedSectorsSection(section.NextOffset, 0, EWFSection.SECTION_DESCRIPTOR_SIZE);
                    sectionList.Add(section);
                    return sectionList;
                }

                // A failure after a sectors section drops that sectors section and places the
                // marker at its start instead.
                if (section is EWFSectorsSection) {
                    sectionList.Remove(section);
                    section = new EWFCorruptedSectorsSection(section.SectionStart, 0, EWFSection.SECTION_DESCRIPTOR_SIZE);
                    sectionList.Add(section);
                    return sectionList;
                }

                // Any other case, including a failure on the very first section, is rethrown.
                throw;
            }

            sectionList.Add(section);

            if (section is EWFDoneSection or EWFNextSection || io.IsEof || longOperation.IsAborted) {
                return sectionList;
            }
        } while (io.Position == section.NextOffset);

        throw new EWFParseException(EWFHelper.ErrorMsg("error in section layout", nameof(ParseSections)));
    }

    /// <summary>
    /// Runs the action and discards any exception; ReadSegments uses it during cleanup so that one
    /// failing Dispose does not interrupt the rest.
    /// </summary>
    public static void Try(Action block)
    {
        try {
            block();
        } catch (Exception) {
            // ignored
        }
    }

    #endregion

    /// <summary>
    /// Creates the source at the next index, segmentList.Count, and writes a header numbered to
    /// match plus one data section filled from the image's first volume section. currSize is the
    /// media offset where the new segment starts.
    /// </summary>
    public EWFSegment CreateSegment(SegmentList segmentList, ulong currSize) {
        var dataSource = __DataSourceFactory.Create(segmentList.Count);
        var io = new EWFFileIo(dataSource, __BufferPool, __DataSourceFactory.Type);
        return io.TryOrDispose(() => {
            io.InitializeBuffers(1024);
            WriteSegmentHeader(io, (uint)segmentList.Count);

            // data (очень нужная секция, иначе T.E.X. не откроет образ)
            var sectionData = EWFSection.MakeWithoutDimensions<EWFDataSection>(SectionType.Data, io.Position);
            sectionData.Import(segmentList.FirstSectionOfType<EWFVolumeSection>());
            sectionData.Write(io);

            // Falls back to None when no segment has a volume section.
            var compressionLevel = segmentList.FirstSectionOfType<EWFVolumeSection>()?.CompressionLevel ?? EWFCompressionLevel.None;
            return new EWFSegment(new SectionList { sectionData }, compressionLevel, currSize, io, MaxSegmentSize, __MaxPortionMediaSize);
        });
    }

    /// <summary>
    /// Releases only the buffer pool shared by the EWFFileIo instances created here; segments are
    /// not disposed by this call.
    /// </summary>
    public void Dispose() {
        __BufferPool.Dispose();
    }
}
