using Common;
using EWFLib.Exceptions;

namespace EWFLib.Sections;

/// <summary>
/// Store image digest section
/// </summary>
internal class EWFDigestSection : EWFSection
{
    /// <summary> Md5 image hash </summary>
    private byte[]? __Md5;

    /// <summary> SHA1 image hash </summary>
    private byte[]? __Sha1;

    ///<summary>
    ///constructor, create EWFSection object specified by parameters
    ///</summary>
    ///<param name="sectionStart">Start section position in file</param>
    ///<param name="nextOffset">Next section position in file</param>
    ///<param name="size">Section size</param>
    public EWFDigestSection(UInt64 sectionStart, UInt64 nextOffset, UInt64 size) :
                base(SectionType.Digest, sectionStart, nextOffset, size)
    {
        // Null means no hash yet; Write then emits zero bytes in its place.
        __Md5 = null;
        __Sha1 = null;
    }

    /// <summary>
    /// Read digest section data from file.
    /// First 16 bytes is MD5, the next 20 bytes will be stored as SHA1 digest.
    /// </summary>
    /// <param name="io">Input/output image file</param>
    /// <param name="isUnknownFormat">Is unknown EWF file</param>
    /// <exception cref="EWFVerificationException"></exception>
    /// <exception cref="Exception"></exception>
    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        Check.NotNull(io);

        isUnknownFormat = false;
        // The body must hold at least MD5 plus SHA1 length bytes, otherwise Array.Copy below
        // throws; any bytes after them are ignored.
        var md5Sha1 = ReadBody(io, false);

        // copy MD5 raw hash value in internal array
        __Md5 = new byte[CommonConstants.MD5_CHECKSUM_LENGTH]; // MD5 hash length
        __Sha1 = new byte[CommonConstants.SHA1_CHECKSUM_LENGTH]; // SHA hash length

        Array.Copy(md5Sha1, 0, __Md5, 0, __Md5.Length);
        // SHA1 starts right after MD5, so with 16 and 20 byte hashes it occupies body bytes 16 to
        // 35.
        Array.Copy(md5Sha1, CommonConstants.MD5_CHECKSUM_LENGTH, __Sha1, 0, __Sha1.Length);
    }

    /// <summary>
    /// Image MD5 hash 
    /// </summary>
    /// <exception cref="EWFVerificationException"></exception>
    public byte[]? Md5
    {
        get
        {
            return __Md5;
        }
        set
        {
            // Null is accepted and clears the hash; any other length is rejected so Write keeps
            // the fixed layout.
            if (value != null && value.Length != CommonConstants.MD5_CHECKSUM_LENGTH)
            {
                throw new EWFVerificationException("valueMD5 hash length doest not equals " + CommonConstants.MD5_CHECKSUM_LENGTH);
            }

            __Md5 = value;
        }
    }

    /// <summary>
    /// Image SHA1 hash 
    /// </summary>
    public byte[]? Sha1
    {
        get
        {
            return __Sha1;
        }
        set
        {
            if (value != null && value.Length != CommonConstants.SHA1_CHECKSUM_LENGTH)
            {
                throw new EWFVerificationException("SHA1 hash length does not equals " + CommonConstants.SHA1_CHECKSUM_LENGTH);
            }

            __Sha1 = value;
        }
    }

    /// <summary>
    /// Write digest data in file
    /// </summary>
    /// <param name="io"></param>
    /// <exception cref="Exception"></exception>
    public override void Write(EWFFileIo io)
    {
        Check.NotNull(io);

        // write digest section
        SetPosAfterSectionDescriptor(io);

        var dataWriter = new BinaryReaderWriter();

        // write MD5 hash, or empty if not exists
        dataWriter.Write(__Md5 ?? new byte[CommonConstants.MD5_CHECKSUM_LENGTH]);

        // write SHA1 hash, or empty if not exists
        dataWriter.Write(__Sha1 ?? new byte[CommonConstants.SHA1_CHECKSUM_LENGTH]);

        // With 16 and 20 byte hashes the body is 16 + 20 + 40 = 76 bytes.
        dataWriter.SkipWrite(40); //unused data at section underfined by ewf doc

        UInt64 writtenLength;

        using (var digestSegment = EWFHelper.GetSegment(dataWriter.Data))
        {
            writtenLength = io.WriteWithChecksum(digestSegment);
        }

        // The descriptor is finalized last because its size depends on the length
        // WriteWithChecksum returned, known only after the body is written.
        WriteFinalizeSectionDescriptor(writtenLength, io);
    }
}
