using Common;

namespace EWFLib.Sections;

/// <summary>
/// Image hash informations. Describe a file which has been acquired by imaging software.
/// </summary>
internal class EWFHashSection : EWFSection
{
    private Byte[]? __Md5;

    /// <summary>
    /// constructor, create EWFSection object specified by parameters
    /// </summary>
    /// <param name="sectionStart">Start section position in file</param>
    /// <param name="nextOffset">Next section position in file</param>
    /// <param name="size">Section size</param>
    public EWFHashSection(UInt64 sectionStart, UInt64 nextOffset, UInt64 size) :
                base(SectionType.Hash, sectionStart, nextOffset, size)
    {
        // Null until read or set; Write then fills its place.
        __Md5 = null;
    }

    /// <summary>
    /// Read image MD5 hash from file
    /// </summary>
    /// <param name="io"></param>
    /// <param name="isUnknownFormat"></param>
    /// <exception cref="Exception"></exception>
    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        Check.NotNull(io);

        isUnknownFormat = false;
        // The body must hold at least the MD5 length, otherwise Array.Copy throws; the trailing
        // bytes are ignored.
        var md5 = ReadBody(io, false);

        // copy md5 raw hash value in internal array
        __Md5 = new byte[CommonConstants.MD5_CHECKSUM_LENGTH];

        Array.Copy(md5, 0, __Md5, 0, __Md5.Length);
    }

    /// <summary>
    /// Image hash MD5. Equal NULL if hash omitted.
    /// </summary>
    public byte[]? Md5
    {
        get
        {
            return __Md5;
        }

        set
        {
            // Null is accepted and means the hash is omitted; other lengths are rejected so the
            // written layout stays fixed.
            if (value != null && value.Length != CommonConstants.MD5_CHECKSUM_LENGTH)
            {
                throw new Exceptions.EWFVerificationException("MD5 hash string length not equals " + CommonConstants.MD5_CHECKSUM_LENGTH);
            }

            __Md5 = value;
        }
    }

    /// <summary>
    /// Write image hash section
    /// </summary>
    /// <param name="io"></param>
    /// <exception cref="Exception"></exception>
    public override void Write(EWFFileIo io)
    {
        Check.NotNull(io);

        // write hash section
        this.SetPosAfterSectionDescriptor(io);

        // write md5 hash, or empty if unexists
        var bw = new BinaryReaderWriter();
        if (this.__Md5 != null)
        {
            bw.Write(this.__Md5);
        }
        else
        {
            // A missing hash still occupies its full length, keeping the following bytes at the
            // same offsets.
            bw.SkipWrite(CommonConstants.MD5_CHECKSUM_LENGTH);
        }

        // skip all other hash length
        bw.SkipWrite(16);

        UInt64 writtenLength;
        using (var hashSegment = EWFHelper.GetSegment(bw.Data))
        {
            writtenLength = io.WriteWithChecksum(hashSegment);
        }
        // Finalized after the body because the descriptor needs the length WriteWithChecksum
        // returned.
        this.WriteFinalizeSectionDescriptor(writtenLength, io);
    }
}
