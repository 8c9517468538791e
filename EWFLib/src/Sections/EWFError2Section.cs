using Common;
using EWFLib.Exceptions;
using System.Runtime.InteropServices;

namespace EWFLib.Sections;

/// <summary>
/// Information about image read error sectors
/// </summary>
internal class EWFError2Section : EWFSection
{
    /// <summary>
    /// List of error sectors content.<br/>
    /// First element of pair contains sector number, second value contains sectors count
    /// </summary>
    private readonly List<Tuple<UInt32, UInt32>> __Entries = [];

    /// <summary>
    /// Create section error 2 specified by parameters
    /// </summary>
    /// <param name="sectionStart">Start section position in file</param>
    /// <param name="nextOffset">Next section position in file</param>
    /// <param name="size">Section size</param>
    public EWFError2Section(UInt64 sectionStart, UInt64 nextOffset, UInt64 size) :
                base(SectionType.Error2, sectionStart, nextOffset, size)
    {
    }

    /// <summary>
    /// Defects sectors count 
    /// </summary>
    public UInt32 NumberOfEntires
    {
        get
        {
            return (UInt32)__Entries.Count;
        }
    }

    /// <summary>
    /// Add defect sector description
    /// </summary>
    /// <param name="startSector"></param>
    /// <param name="sectorsCount"></param>
    public void AddEntry(UInt32 startSector, UInt32 sectorsCount)
    {
        // No validation or merging is done; entries are written in insertion order.
        __Entries.Add(new Tuple<UInt32, UInt32>(startSector, sectorsCount));
    }

    /// <summary>
    /// Read only list of defects sectors info
    /// </summary>
    public IReadOnlyList<Tuple<UInt32, UInt32>> Entries
    {
        get
        {
            return __Entries;
        }
    }

    /// <summary>
    /// Read information about corrupted sectors from file
    /// </summary>
    /// <param name="io"></param>
    /// <param name="isUnknownFormat"></param>
    /// <exception cref="EWFParseException"></exception>
    /// <exception cref="Exception"></exception>
    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        Check.NotNull(io);

        isUnknownFormat = false;
        // header read complete, first 76 bytes
        UInt64 readedSize = SECTION_DESCRIPTOR_SIZE;

        UInt64 numberOfEntries = 0;

        // read first part of 'error2' section package with checksum, 520 bytes
        using (var errorInformation = io.AllocateReadWithChecksum(512 + 4 + 4))
        {
            var bytes = Helper.GetByteArray(errorInformation);

            // Running total of descriptor, payloads and checksums; it must equal Size at the end.
            readedSize += (UInt64)bytes.Length + EWFFileIo.ADLER32_CHECKSUM_LEN; // 516 + 4 

            var br = new BinaryReaderWriter(bytes);
            // Only the leading count is used; the remaining bytes are the padding Write emits.
            numberOfEntries = br.Read<UInt32>();
        }

        // read a table of sectors number and sectors count 
        using (var chunkOfErrEntries = io.AllocateReadWithChecksum((Int32)numberOfEntries * sizeof(Int32) * 2 + 4))
        {
            // Each entry is 8 bytes, start sector then count. For 3 entries 3 * 8 + 4 = 28 bytes
            // are requested; with none, only the 4 checksum bytes.
            Int32 bytesOffset = 0;
            for (UInt64 i = 0; i < numberOfEntries; i++)
            {
                // Values are read as signed and cast back, which keeps the bit pattern, so sectors
                // above Int32.MaxValue round-trip.
                __Entries.Add(new Tuple<UInt32, UInt32>((UInt32)Marshal.ReadInt32(chunkOfErrEntries.Data, bytesOffset), (UInt32)Marshal.ReadInt32(chunkOfErrEntries.Data, bytesOffset + 4)));
                bytesOffset += sizeof(Int32) * 2;
            }
            readedSize += (UInt64)bytesOffset + EWFFileIo.ADLER32_CHECKSUM_LEN;
        }

        // check
        if (readedSize != this.Size)
        {
            // A mismatch means the entry count disagrees with the stored section size.
            throw new EWFParseException(EWFHelper.ErrorMsg("incorrect section content size", "ReadSection"));
        }
    }

    /// <summary>
    /// Write error2 section to ewf file
    /// </summary>
    /// <param name="io"></param>
    /// <exception cref="Exception"></exception>
    public override void Write(EWFFileIo io)
    {
        Check.NotNull(io);

        SetPosAfterSectionDescriptor(io);

        // 4 bytes store a number of defect sectors
        var bw = new BinaryReaderWriter();
        bw.Write((UInt32)__Entries.Count);
        // 4 + 512 = 516 bytes plus checksum, matching the 520-byte block ReadSection requests.
        bw.SkipWrite(512);

        UInt64 writtenLength;

        using (var numberOfEntriesSegment = EWFHelper.GetSegment(bw.Data))
        {
            // store a number of defect sectors
            writtenLength = io.WriteWithChecksum(numberOfEntriesSegment);
        }

        // write a pair of 4 bytes
        using (var valuesSegment = new Segment(NumberOfEntires * sizeof(UInt32) * 2))
        {
            for (Int32 i = 0; i < NumberOfEntires; i++)
            {
                // Entry i sits at byte i * 8, for example entry 2 at bytes 16 to 23; the signed
                // cast mirrors the read side.
                Marshal.WriteInt32(valuesSegment.Data, i * sizeof(Int32) * 2, (Int32)__Entries[i].Item1);
                Marshal.WriteInt32(valuesSegment.Data, i * sizeof(Int32) * 2 + 4, (Int32)__Entries[i].Item2);
            }

            // Summed so the descriptor covers both checksummed blocks.
            writtenLength += io.WriteWithChecksum(valuesSegment);
        }

        WriteFinalizeSectionDescriptor(writtenLength, io);
    }
}
