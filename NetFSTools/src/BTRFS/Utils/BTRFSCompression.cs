using System.IO.Compression;
using Common;
using ZstdSharp;

namespace NetFSTools.BTRFS.Utils
{
  internal static class BTRFSCompression
  {
    /// <summary>
    /// Returns the number of bytes produced. An unrecognised type returns 0 and leaves output
    /// untouched.
    /// </summary>
    public static UInt64 Decompress(Segment input, Segment output, Byte compressionType, UInt32 sectorSize)
    {
      switch (compressionType)
      {
        /* zlib compression */
        case BTRFSConstants.BTRFS_COMPRESS_ZLIB: return BTRFSCompression.DecompressZlib(input, output);
        /* LZO compression */
        case BTRFSConstants.BTRFS_COMPRESS_LZO: return BTRFSCompression.DecompressLZO(lzoSectorSize: sectorSize, input: input, output: output);
        /* zstd compression */
        case BTRFSConstants.BTRFS_COMPRESS_ZSTD: return BTRFSCompression.DecompressZstd(input, output);
        default: return 0;
      }
    }

    private static UInt64 DecompressZlib(Segment input, Segment output)
    {
      // A zlib stream is a 2-byte header and a raw deflate stream.
      using(DeflateStream zlibStream = new DeflateStream(new SegmentStream(input.Slice(2)), CompressionMode.Decompress))
      {
        zlibStream.CopyTo(new SegmentStream(output));
        // Returns the full output size no matter how many bytes the stream produced.
        return output.Size;
      }
    }

    private const Int32 LZO_LEN = 4;

    /// <summary>
    /// Layout: a 4-byte total length, then segments of a 4-byte length plus data. A segment header
    /// never straddles a sector, so fewer than 4 bytes left in a sector are padding.
    /// </summary>
    private static UInt64 DecompressLZO(UInt32 lzoSectorSize, Segment input, Segment output)
    {
      var totalSize = ReadLZOCompressLenght(input);

      // A total length larger than the input yields 0.
      if (totalSize > input.Size)
      {
        return 0;
      }

      UInt64 cSizeRead = LZO_LEN;
      UInt64 dSizeRead = 0;

      while (cSizeRead < input.Size)
      {

        var cSegmentLen = ReadLZOCompressLenght(input.Slice(cSizeRead));

        // A zero or oversized segment length ends decoding, and the bytes produced so far are
        // returned.
        if (cSegmentLen == 0 || cSegmentLen > input.Size)
        {
          break;
        }

        var cSegment = input.Slice(cSizeRead + LZO_LEN, cSegmentLen);
        var dSegment = output.Slice((UInt32)dSizeRead);

        UInt32 nbrByteDecompressed = (UInt32)LZO.Decompress(cSegment, (int)cSegmentLen, dSegment, (int)dSegment.Size);

        if (nbrByteDecompressed == 0 || nbrByteDecompressed > output.Size)
        {
          break;
        }

        cSizeRead += cSegmentLen + LZO_LEN;
        dSizeRead += nbrByteDecompressed;

        // For example, with a sector size of 4096 and 4094 bytes read, ocLen is 2 and reading
        // resumes at 4096. At an exact sector boundary ocLen is 4096 and nothing is skipped.
        UInt32 ocLen = lzoSectorSize - (UInt32)cSizeRead % lzoSectorSize;

        if (ocLen < LZO_LEN)
        {
          cSizeRead += ocLen;
        }
      }

      return dSizeRead;
    }

    private static UInt32 ReadLZOCompressLenght(Segment input)
    {
      Byte[] buffer = new Byte[LZO_LEN];
      input.ReadData(0, LZO_LEN, buffer);
      return BitConverter.ToUInt32(buffer, 0);
    }

    private static UInt64 DecompressZstd(Segment input, Segment output)
    {
      SegmentStream inStream = new SegmentStream(input);
      SegmentStream outStream = new SegmentStream(output);

      using (var decompressionStream = new DecompressionStream(inStream, (int)output.Size, false, true))
      {
        try
        {
          // The buffer is sized to the whole output, so reading stops once output is full or the
          // stream ends.
          var buffer = new Byte[outStream.Remaining];

          Int32 totalRead = 0;
          while (totalRead < buffer.Length)
          {
            Int32 bytesRead = decompressionStream.Read(buffer, totalRead, buffer.Length - totalRead);
            if (bytesRead <= 0)
            {
              break;
            }
            outStream.Write(buffer, totalRead, bytesRead);
            totalRead += bytesRead;
          }
        }
        catch (ZstdException)
        {
          // At the time of writing, ZstdSharp has a bug where it checks the input
          // stream end state *before* it checks the container, so an error is
          // synthesized even if there's a complete frame in the stream and the entire
          // frame has been read.  Work around this bug for now by checking the output
          // stream end position before rethrowing the exception.
          if(outStream.Position != outStream.Length)
          {
            throw;
          }
        }

        return output.Size;
      }
    }

  }
}
