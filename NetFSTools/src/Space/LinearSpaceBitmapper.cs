/*
 * Presents a byte-addressed linear space as a sequence of bits, read through one reusable 64 KiB
 * buffer. Each lookup first checks whether the bit lies in the buffered window [__LoBufferedBit,
 * __LoBufferedBit + __BufferedBits). If it does not, __BufferizeBulk reloads a window that starts
 * at the 4096-byte boundary at or below that bit. BitState and both search methods share this
 * window, so a search leaves the buffer positioned where it stopped. Only InvalidateCache discards
 * the window, so it is what forces a fresh read after the underlying bytes change.
 */
using Common;
using System;

namespace NetFSTools.Space;

public class LinearSpaceBitmapper : IBitSpace
{
    private const uint bulkSize = 65536;
    private const ulong alignSize = 4096;
    /// <summary>
    /// Bits in one 4096-byte alignment unit, 32768. Window starts are always multiples of this.
    /// </summary>
    private const ulong alignSizeBits = alignSize * 8;

    private ILinearSpace __TargetSpace;

    private Segment __BufferedSegment;
    private ulong   __LoBufferedBit;
    /// <summary>
    /// Count of valid bits in the buffer. It is smaller than bulkSize * 8 when the window is cut at
    /// the end of the space, and zero means no window is loaded.
    /// </summary>
    private ulong   __BufferedBits;

    public LinearSpaceBitmapper(ILinearSpace targetSpace)
    {
        __TargetSpace = targetSpace;

        __BufferedSegment = new(bulkSize);
    }

    public void InvalidateCache()
    {
        // With zero bits buffered the window range is empty, so the next access of any kind
        // reloads from the target space.
        __LoBufferedBit = 0;
        __BufferedBits = 0;
    }

    public ulong BitCount => __TargetSpace.Size * 8;

    private void __BufferizeBulk(ulong bitPos)
    {
        // Rounds down to the alignment boundary. For example, bitPos 40000 gives 40000 / 32768 =
        // 1, so reading starts at byte 4096 and the window begins at bit 32768.
        ulong byteToRead = (bitPos / alignSizeBits) * alignSize;

        __LoBufferedBit = byteToRead * 8;

        uint byteCount = bulkSize;

        // Near the end of the space the read is shortened. With a 10000-byte space and a start at
        // 4096, only 5904 bytes (47232 bits) are read.
        if (byteToRead + byteCount > __TargetSpace.Size)
            byteCount = (uint)(__TargetSpace.Size - byteToRead);

        __BufferedBits = byteCount * 8;

        __TargetSpace.ReadData(byteToRead, byteCount, __BufferedSegment);
    }

    public bool BitState(ulong bitPos)
    {
        if (bitPos < BitCount)
        {
            if (bitPos >= __LoBufferedBit && bitPos < (__LoBufferedBit + __BufferedBits))
                return __BufferedSegment.BitState(bitPos - __LoBufferedBit);
            else
            {
                // The window starts at most 4095 bytes below the bit and holds up to 65536 bytes,
                // and bitPos < BitCount, so after the reload the bit is always inside the window.
                __BufferizeBulk(bitPos);

                return __BufferedSegment.BitState(bitPos - __LoBufferedBit);
            }
        }
        else
            throw new SpaceAccessViolationException(bitPos, 1, BitCount);
    }

    public bool FindBitFrom(ulong startPos, bool value, ref ulong pos)
    {
        if (startPos < BitCount)
        {
            while(true)
            {
                if (startPos >= __LoBufferedBit && startPos < (__LoBufferedBit + __BufferedBits))
                {
                    ulong x = 0;

                    // The buffer may hold stale bytes past __BufferedBits when the window was
                    // shortened, so a hit beyond the valid bits is treated as not found.
                    if (__BufferedSegment.FindBitFrom(startPos - __LoBufferedBit, value, ref x) && x < __BufferedBits)
                    {
                        pos = __LoBufferedBit + x;

                        return true;
                    }
                    else
                    {
                        // Continues from the first bit after the current window. This fails when
                        // that is past the end of the space, and otherwise loads the next aligned
                        // window.
                        startPos = __LoBufferedBit + __BufferedBits;

                        if (startPos >= BitCount)
                            return false;

                        __BufferizeBulk(startPos);
                    }
                }
                else
                    __BufferizeBulk(startPos);
            }
        }
        else
            throw new SpaceAccessViolationException(startPos, 1, BitCount);
    }

    public bool FindBitFromTo(ulong startPos, ulong maxBits, bool value, ref ulong pos)
    {
        if (startPos < BitCount)
        {
            while (true)
            {
                if (startPos >= __LoBufferedBit && startPos < (__LoBufferedBit + __BufferedBits))
                {
                    ulong x = 0;

                    if (__BufferedSegment.FindBitFrom(startPos - __LoBufferedBit, value, ref x) && x < __BufferedBits)
                    {
                        pos = __LoBufferedBit + x;

                        return true;
                    }
                    else
                    {
                        startPos = __LoBufferedBit + __BufferedBits;

                        // maxBits is compared with the absolute start of the next window only when
                        // moving past the current one.
                        if (startPos > maxBits || startPos >= BitCount)
                            return false;

                        __BufferizeBulk(startPos);
                    }
                }
                else
                    __BufferizeBulk(startPos);
            }
        }
        else
            throw new SpaceAccessViolationException(startPos, 1, BitCount);
    }

    public void SetBitState(ulong bitPos, bool bitState)
    {
        throw new System.Exception("Not implemented");
    }
}
