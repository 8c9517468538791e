/*
 * Parses and serializes the fixed-layout body shared by volume and data sections, keeping every
 * field by name in a dynamic bag. ReadSection pulls the fields in a set order with padding skips
 * and rejects a body whose size does not match. Write emits the same fields in the same order and
 * widths, writes them with a checksum, then finalizes the section descriptor with the written
 * length. Fill seeds a new section, and UpdateMediaDataSize later sets the chunk and sector
 * counts.
 */
using System;
using System.Dynamic;
using Common;
using EWFLib.Exceptions;
using Logger;

namespace EWFLib.Sections;

internal abstract class EWFVolumeDataSection : EWFSection
{
    /// <summary>
    /// The flag picks whether the base section is typed as Volume or Data; both share this body
    /// layout.
    /// </summary>
    protected EWFVolumeDataSection(bool isVolume, ulong sectionStart, ulong nextOffset, ulong size) : 
        base(isVolume ? SectionType.Volume : SectionType.Data, sectionStart, nextOffset, size) =>
        Properties = new ExpandoObject();
    
    /// <summary>
    /// Fields exist on the ExpandoObject only once ReadSection or Fill has assigned them, so the
    /// getters below go through Try.
    /// </summary>
    public dynamic Properties { get; protected set; }

    public uint SectorsPerChunk => Try(() => (uint)Properties.SectorsPerChunk);
    public uint BytesPerSector => Try(() => (uint)Properties.BytesPerSector);
    /// <summary>
    /// The raw byte is read through Try and then cast to the enum type.
    /// </summary>
    public EWFMediaFlags MediaFlags => (EWFMediaFlags)Try(() => (byte)Properties.MediaFlags);
    public EWFMediaType MediaType => (EWFMediaType)Try(() => (byte)Properties.MediaType);
    public EWFCompressionLevel CompressionLevel => (EWFCompressionLevel)Try(() => (byte)Properties.CompressionLevel);

    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        Check.NotNull(io);
        isUnknownFormat = false;

        // Reading goes through BinaryReaderWriter, whose offset advances with each Read and
        // SkipRead so that CheckDataEnd can test what was consumed.
        var data = new BinaryReaderWriter(ReadBody(io, false));

        // Field order and every skip width here must match Write exactly, or round-tripping shifts
        // all later fields.
        Properties.MediaType = data.Read<byte>(); //1
        data.SkipRead(3);
        Properties.ChunkCount = data.Read<uint>(); //2
        Properties.SectorsPerChunk = data.Read<uint>(); //3
        Properties.BytesPerSector = data.Read<uint>(); //4
        Properties.SectorsCount = data.Read<ulong>(); //5
        data.SkipRead(12); //17
        Properties.MediaFlags = data.Read<byte>(); //18
        data.SkipRead(3); //21
        Properties.PALMStartSector = data.Read<uint>(); //22
        data.SkipRead(4); //26
        Properties.SMARTStartSector = data.Read<uint>(); //27
        Properties.CompressionLevel = data.Read<byte>(); //28
        data.SkipRead(3); //31
        Properties.ErrorGranularity = data.Read<uint>(); //32
        data.SkipRead(4); //36
        Properties.SegmentFileGUID = data.GetRaw(16); //37

        // Reserved tail: 80 bytes of fields and padding plus 968 gives a 1048-byte body, which
        // CheckDataEnd then checks.
        data.SkipRead(968); //1005

        //For UnitTest it is better to check the end of data only after Read() is called,
        //the assumption is that simply when calling Read(), BufferOffset is increased by the total size of the elements
        //when in fact it should be increased only by the size of the elements that were actually read with data.Read()
        if (!data.CheckDataEnd())
            throw new EWFParseException(EWFHelper.ErrorMsg("incorrect section content size"));
    }

    /// <exception cref="EWFFileIo.FileIoException"/>
    public override void Write(EWFFileIo io)
    {
        Check.NotNull(io);
        
        // The body is written straight after the section descriptor, before that descriptor is
        // finalized.
        SetPosAfterSectionDescriptor(io);
        var data = new BinaryReaderWriter(null);

        data.Write(Try<byte>(() => (byte)Properties.MediaType)); //1
        data.SkipWrite(3);
        data.Write(Try<uint>(() => (uint)Properties.ChunkCount)); //2
        data.Write(Try<uint>(() => (uint)Properties.SectorsPerChunk)); //3
        data.Write(Try<uint>(() => (uint)Properties.BytesPerSector)); //4
        data.Write(Try<ulong>(() => (ulong)Properties.SectorsCount)); //5
        data.SkipWrite(12); //17
        data.Write(Try<byte>(() => (byte)Properties.MediaFlags)); //18
        data.SkipWrite(3); //21
        data.Write(Try<uint>(() => (uint)Properties.PALMStartSector)); //22
        data.SkipWrite(4); //26
        data.Write(Try<uint>(() => (uint)Properties.SMARTStartSector)); //27
        data.Write(Try<byte>(() => (byte)Properties.CompressionLevel)); //28
        data.SkipWrite(3); //31
        data.Write(Try<uint>(() => (uint)Properties.ErrorGranularity)); //32
        data.SkipWrite(4); //36
        // TryRaw is given the 16-byte width of the GUID field.
        data.Write(TryRaw(() => Properties.SegmentFileGUID, 16)); //37

        data.SkipWrite(968); //1005

        // The segment is disposed when Write returns, after the checksummed write has used it.
        using var segment = EWFHelper.GetSegment(data.Data);

        // The descriptor is finalized only after the body is written, because it needs the
        // length written for that body.
        var writtenLength = io.WriteWithChecksum(segment);

        WriteFinalizeSectionDescriptor(writtenLength, io);
    }

    /// <summary>
    /// Fill leaves both counts at zero; this method is how they receive their final values.
    /// </summary>
    public void UpdateMediaDataSize(uint chunkCount, long sectorsCount)
    {
        Properties.ChunkCount = chunkCount;
        Properties.SectorsCount = sectorsCount;
    }

    public void Fill(int sectorsPerChunk, int bytesPerSector, byte compressionMode, byte mediaType, byte mediaFlags)
    {
        Properties.MediaType = mediaType;
        Properties.ChunkCount = 0;
        Properties.SectorsPerChunk = sectorsPerChunk;
        Properties.BytesPerSector = bytesPerSector;
        Properties.SectorsCount = 0;
        Properties.MediaFlags = mediaFlags;
        Properties.PALMStartSector = 0; //Unused (reserved for tags)
        Properties.SMARTStartSector = 0; //Unused (reserved for tags)
        Properties.CompressionLevel = compressionMode;
        // Error granularity is set equal to the chunk size in sectors, e.g. 64 sectors per chunk
        // gives 64.
        Properties.ErrorGranularity = sectorsPerChunk;
        Properties.SegmentFileGUID = Guid.NewGuid().ToByteArray(); //Unused (reserved for tags)
    }
}
