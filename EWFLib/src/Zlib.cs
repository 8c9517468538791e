/*
 * Thin wrapper over the zlib-ng native functions for compression, decompression, output bound and
 * Adler-32. Compress2 and Uncompress pass the destination capacity through an 8-byte unmanaged
 * cell, which the native call overwrites with the number of bytes actually produced. The cell is
 * freed in finally whatever the outcome.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace EWFLib;

internal class Zlib
{
    /// <summary>
    /// Returns the native result code and the compressed length. Sizing dest with CompressBound
    /// gives room for the worst case.
    /// </summary>
    public (ZlibResult result, uint destLen) Compress2(Segment src, Segment dest, short level) {
        var pDestLen = Marshal.AllocHGlobal(8);
        try {
            Marshal.WriteInt64(pDestLen, (long)dest.Size);
            var result = Native.Compress2(dest.Data, pDestLen, src.Data, (nuint)src.Size, level);
            var destLen = (uint)Marshal.ReadInt64(pDestLen);

            return (result, destLen);
        } finally {
            Marshal.FreeHGlobal(pDestLen);
        }
    }

    /// <summary>
    /// dest must hold the whole decompressed output; the returned length is the number of bytes
    /// written into it.
    /// </summary>
    public (ZlibResult result, long destLen) Uncompress(Segment src, Segment dest) {
        var pDestLen = Marshal.AllocHGlobal(8);
        try {
            Marshal.WriteInt64(pDestLen, (long)dest.Size);
            var result = Native.Uncompress(dest.Data, pDestLen, src.Data, (nuint)src.Size);
            var destLen = Marshal.ReadInt64(pDestLen);

            return (result, destLen);
        } finally {
            Marshal.FreeHGlobal(pDestLen);
        }
    }

    /// <summary>
    /// Worst-case compressed size for srcLen input bytes, used to size the destination for
    /// Compress2.
    /// </summary>
    public uint CompressBound(uint srcLen) {
        return (uint)Native.CompressBound(srcLen);
    }

    public uint Adler32(Segment buffer) {
        // Starts from 1, the Adler-32 initial value, so the checksum covers this buffer alone.
        return Native.Adler32(1, buffer.Data, (uint)buffer.Size);
    }


    private static class Native
    {
        /// <summary>
        /// The zng_ entry points take size_t lengths, which nuint and the 8-byte length cell match.
        /// </summary>
        [DllImport("zlib-ng2", EntryPoint = "zng_compress2", CallingConvention = CallingConvention.Cdecl)]
        public static extern ZlibResult Compress2(
            nint dest,
            nint destLen,
            nint src,
            nuint srcLen,
            int level
        );

        [DllImport("zlib-ng2", EntryPoint = "zng_uncompress", CallingConvention = CallingConvention.Cdecl)]
        public static extern ZlibResult Uncompress(
            nint dest,
            nint destLen,
            nint src,
            nuint srcLen
        );

        [DllImport("zlib-ng2", EntryPoint = "zng_compressBound", CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint CompressBound(
            nuint srcLen
        );

        [DllImport("zlib-ng2", EntryPoint = "zng_adler32", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Adler32(
            nuint adler,
            nint buff,
            uint len
        );
    }
}
