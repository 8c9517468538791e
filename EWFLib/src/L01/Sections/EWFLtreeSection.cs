/*
 * Reads and writes an Ltree section: a fixed-size header followed by text data describing the
 * logical tree. Reading parses the header, streams the data in blocks, and checks their MD5
 * against the header's integrity hash. It then reads the blocks again and parses their decoded
 * lines into LTreeData. Writing serializes Data as newline-separated text and writes it after a
 * placeholder header while hashing it. It then rewrites the header with the digest and size and
 * finalizes the descriptor.
 */
using System.Runtime.InteropServices;
using Common;
using Common.Hashing;
using EWFLib.L01.Sections.Categories.FileEntries;
using EWFLib.L01.Sections.Categories.Permissions;
using EWFLib.L01.Sections.Categories.Records;
using EWFLib.L01.Sections.Categories.Sources;
using EWFLib.L01.Sections.Categories.Subjects;
using EWFLib.Sections;
using NetFSTools.Checksum;
using System.Text;

namespace EWFLib.L01.Sections;

internal class EWFLtreeSection : EWFSection
{
    private LtreeHeader __Header = new();
    internal LTreeData Data { get; private set; } = new();

    public EWFLtreeSection(ulong start, ulong nextOffset, ulong size) : base(SectionType.Ltree, start, nextOffset, size)
    {
    }

    internal LtreeHeader Header => __Header;

    public void Read(EWFFileIo io)
    {
        bool _;
        ReadSection(io, out _);
    }

    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        isUnknownFormat = false;

        ReadHeader(io);
        ReadData(io);

        // Leaves the stream at the next section, however much data was read.
        io.Position = NextOffset;
    }

    private void ReadHeader(EWFFileIo io)
    {
        io.Position = SectionStart + SECTION_DESCRIPTOR_SIZE;
        Segment ltreeBuffer = io.AllocateReadRaw(LtreeHeader.SIZE);
        __Header = LtreeHeader.Parse(ltreeBuffer);
    }

    void ReadData(EWFFileIo io)
    {
        // The lazy sequence is enumerated twice, once for the hash and once for decoding, so the
        // data is read from the file twice.
        var data = ReadDataLazy(io);
        CheckDataHash(data);
        var lines = Helper.DecodeToSequenceLines(data, LtreeHeader.CHARSET.GetEncoding());
        Data = LTreeData.Parse(lines.GetEnumerator());
    }

    private IEnumerable<Segment> ReadDataLazy(EWFFileIo io)
    {
        var bytesLeft = (ulong)__Header.DataSize;
        // One 2 MiB buffer is reused for every block, so each yielded segment is only valid until
        // the next step. For example, 5 MiB of data yields blocks of 2, 2 and 1 MiB.
        Segment dataBuffer = new(2_097_152);
        dataBuffer.FillZero();
        while (bytesLeft > 0)
        {
            Segment readBuffer = dataBuffer;
            if (dataBuffer.Size > bytesLeft)
            {
                readBuffer = dataBuffer.Slice(0, bytesLeft);
            }

            // The position is recomputed from the bytes still left, so each block starts where the
            // previous read ended.
            io.Position = SectionStart + SECTION_DESCRIPTOR_SIZE + LtreeHeader.SIZE + (ulong)__Header.DataSize - bytesLeft;
            var actualRead = io.ReadRaw(readBuffer);
            bytesLeft -= actualRead;
            yield return readBuffer;
            // Zeroing after the consumer returns means a short read leaves zeros, not old data, in
            // the next block.
            readBuffer.FillZero();
        }
    }

    private void CheckDataHash(IEnumerable<Segment> data)
    {
        var actualHash = CalculateMD5(data);
        if (!actualHash.SequenceEqual(__Header.IntegrityHash))
        {
            throw new InvalidDataException("LTree Data hash mismatch");
        }
    }

    private static IReadOnlyList<byte> CalculateMD5(IEnumerable<Segment> data)
    {
        ClientChecksum checksum = new ClientChecksum(HashType.MD5);
        foreach (var segment in data)
        {
            checksum.Update(segment, (int)segment.Size);
        }

        return Helper.ConvertHexStringToByteArray(checksum.Digest(), false);
    }

    public override void Write(EWFFileIo io)
    {
        ulong dataSize = 0;
        var dataBytes = GetDataLazy(Data.Serialize());
        io.Position = SectionStart + SECTION_DESCRIPTOR_SIZE;
        // A zeroed header-sized block reserves space for the header, whose hash and size are known
        // only after the data is written.
        Segment buf = new Segment(LtreeHeader.SIZE);
        io.WriteRaw(buf);
        ClientChecksum checksum = new ClientChecksum(HashType.MD5);
        foreach (var segment in dataBytes)
        {
            io.WriteRaw(segment);
            dataSize += segment.Size;
            checksum.Update(segment, (int)segment.Size);
        }

        var header = new LtreeHeader(
            Helper.ConvertHexStringToByteArray(checksum.Digest(), false).ToArray(),
            (long)dataSize, 0u, Header.Unknown).WithChecksum();

        io.Position = SectionStart + SECTION_DESCRIPTOR_SIZE;
        var headerBytes = header.Serialize();
        buf.FillFrom(headerBytes, -1, 0);
        io.WriteRaw(buf);
        
        // The section's content size counts the header plus the data.
        WriteFinalizeSectionDescriptor(dataSize + LtreeHeader.SIZE, io);
    }

    /// <summary>
    /// Each line gets a newline. Once the text exceeds 1 MiB characters it is encoded and yielded,
    /// and the rest is yielded at the end. An empty sequence yields nothing.
    /// </summary>
    static IEnumerable<Segment> GetDataLazy(IEnumerable<string> serialized)
    {
        var nextLine = "\n";
        var sb = new StringBuilder();
        foreach (var line in serialized)
        {
            if (line.Length > 0)
            {
                sb.Append(line);
            }

            sb.Append(nextLine);
            if (sb.Length > 1_048_576)
            {
                var buf = LtreeHeader.CHARSET.GetEncoding().GetBytes(sb.ToString());
                var segment = new Segment(buf.Length);
                segment.FillFrom(buf);
                yield return segment;
                sb.Clear();
            }
        }

        if (sb.Length > 0)
        {
            var buf = LtreeHeader.CHARSET.GetEncoding().GetBytes(sb.ToString());
            var segment = new Segment(buf.Length);
            segment.FillFrom(buf);
            yield return segment;
        }
    }
}
