/*
 * Gives byte-addressed read and write access to an image file through native functions in
 * LLHelpers.dll that take a handle, a start sector, a sector count and a sector size. Open obtains
 * a read-only or read-write handle and records the file size. Read and Write pass a sector size of
 * 1, so the start sector and count act as a byte offset and byte count. Size is kept in a field
 * that grows when a write ends past it, and failures become IOException carrying the last Win32
 * error code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Common;

namespace EWFLib.DataSources
{
    public class NativeFileSource : IDataSource, IFlushable
    {
        private readonly string __Filepath;
        private readonly IntPtr __Handle;
        public bool IsReadOnly { get; }

        [DllImport("LLHelpers.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr OpenDeviceWRW(string name);

        [DllImport("LLHelpers.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr OpenDeviceWRO(string name);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseDevice(IntPtr h);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ReadDevice(IntPtr handle, ulong startSector, uint sectorCount, uint sectorSize, IntPtr dstBuf);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WriteDevice(IntPtr handle, ulong startSector, uint sectorCount, uint sectorSize, IntPtr dataBuf);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WinGetFileSizeEx(IntPtr fHandle, out long fileSize);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlushDevice(IntPtr fHandle);

        private NativeFileSource(string filepath, bool isReadOnly)
        {
            Check.NotNull(filepath);

            __Filepath = filepath;
            __Handle = isReadOnly ? OpenDeviceWRO(__Filepath) : OpenDeviceWRW(__Filepath);

            // A value of -1 is treated as an invalid handle; the error code is read right after
            // the failed open, before another native call can overwrite it.
            if (__Handle.ToInt32() == -1)
            {
                var error = Marshal.GetLastWin32Error();
                throw new IOException("Cannot open EWF image file: " + filepath + ", Code=" + error, error);
            }

            IsReadOnly = isReadOnly;

            // The size is read once here; later growth is tracked by Write rather than by querying
            // the file again.
            WinGetFileSizeEx(__Handle, out var filesz);
            __Size = (ulong) filesz;
        }

        public static NativeFileSource Open(string filepath, bool isReadOnly)
        {
            return new NativeFileSource(filepath, isReadOnly);
        }

        public void Read(IntPtr destination, uint byteCount, ulong dataOffset)
        {
            if(!ReadDevice(__Handle, dataOffset, byteCount, 1, destination))
            {
                throw new IOException($"Could not read file {__Filepath} at position {dataOffset} and length {byteCount}",
                    Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Writes byteCount bytes from the unmanaged buffer at source to byte offset dataOffset.
        /// </summary>
        public void Write(IntPtr source, uint byteCount, ulong dataOffset)
        {
            if (!WriteDevice(__Handle, dataOffset, byteCount, 1, source))
            {
                throw new IOException($"Could not write file {__Filepath} at position {dataOffset} and length {byteCount}",
                    Marshal.GetLastWin32Error());
            }

            // Adjust size of source if we wrote past the end
            ulong end = dataOffset + byteCount;
            // For example, writing 512 bytes at offset 1000 into a 1200-byte file raises Size to
            // 1512; writes that end inside the file leave it unchanged.
            if (end > __Size)
                __Size = end;
        }

        private ulong __Size;
        public ulong Size => __Size;

        /// <summary>
        /// Dispose throws IOException when the native close reports failure.
        /// </summary>
        public void Dispose()
        {
            if (!CloseDevice(__Handle))
            {
                throw new IOException("error closing file handle", Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Asks the native layer to flush buffered writes for this handle.
        /// </summary>
        public void Flush()
        {
            FlushDevice(__Handle);
        }
    }
}
