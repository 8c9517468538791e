/*
 * Exposes a file opened through native helper functions as a byte-addressed data source that can
 * be read, written and sized. When createNew is set, the constructor creates or truncates the file
 * first, then opens a native handle and records the file's starting size. Read and Write pass byte
 * offsets and counts to the native sector calls with a sector size of 1. Write grows the tracked
 * size when data goes past the current end. Read, Write and Dispose all use the one handle, so
 * they belong between construction and Dispose.
 */
using Logger.Attributes;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Common {

    public class NativeFileSource : IDataSource, IDisposable {
        private readonly string __Filepath;
        private readonly IntPtr __Handle;
        private readonly long __InitialFileSize;

        /// <summary>
        /// Starts at the file's size when opened and changes only in Write, which can raise it but
        /// never lower it.
        /// </summary>
        private ulong __Size;

        #region Native access
        [DllImport("LLHelpers.dll", EntryPoint = "OpenDeviceWRW", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr OpenDeviceWRW(string name);

        [DllImport("LLHelpers.dll", EntryPoint = "CloseDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        private static extern bool CloseDevice(IntPtr h);

        [DllImport("LLHelpers.dll", EntryPoint = "ReadDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        private static extern bool ReadDevice(IntPtr handle, ulong startSector, uint sectorCount, uint sectorSize, IntPtr dstBuf);

        [DllImport("LLHelpers.dll", EntryPoint = "WriteDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        private static extern bool WriteDevice(IntPtr handle, ulong startSector, uint sectorCount, uint sectorSize, IntPtr dataBuf);

        [DllImport("LLHelpers.dll", EntryPoint = "WinGetFileSizeEx", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        private static extern bool WinGetFileSizeEx(IntPtr fHandle, out long fileSize);

        #endregion

        public NativeFileSource(string filepath, bool createNew) {
            Check.NotNull(filepath);

            __Filepath = filepath;

            if (createNew) {
                // FileMode.Create makes the file empty or creates it; closing the stream at once
                // lets the native open below take its own handle.
                new FileStream(__Filepath, FileMode.Create).Close();
            }

            __Handle = OpenDeviceWRW(__Filepath);


            if ((int)__Handle == -1) {
                // The error is read straight after the failed open, before another call can
                // replace it.
                int errCode = Marshal.GetLastWin32Error();
                throw new IOException($"Cannot open EWF image file: {filepath}, Code={errCode}", errCode);
            }

            WinGetFileSizeEx(__Handle, out __InitialFileSize);

            // With createNew set, this starts at zero.
            __Size = (ulong)__InitialFileSize;
        }


        #region IDataSource impl


        public void Read(IntPtr destination, uint byteCount, ulong dataOffset) {
            // A sector size of 1 makes sectors bytes, so Read(buf, 512, 4096) covers bytes 4096 to
            // 4607.
            if (!ReadDevice(__Handle, dataOffset, byteCount, 1, destination)) {
                throw new IOException($"Could not read file {__Filepath} at position {dataOffset} and length {byteCount}", Marshal.GetLastWin32Error());
            }
        }

        public void Write(IntPtr destination, uint byteCount, ulong dataOffset) {
            if (!WriteDevice(__Handle, dataOffset, byteCount, 1, destination)) {
                throw new IOException($"Could not write file {__Filepath} at position {dataOffset} and length {byteCount}", Marshal.GetLastWin32Error());
            }

            // Example: with size 1000, writing 200 bytes at 900 gives 1100, the new size; writing
            // 100 bytes at 0 then leaves 1100.
            var newSize = dataOffset + byteCount;

            if (newSize > __Size)
                __Size = newSize;
        }

        public ulong Size {
            get { return __Size; }
        }


        public void Dispose() {
            if (!CloseDevice(__Handle)) {
                throw new IOException("error closing file handle", Marshal.GetLastWin32Error());
            }
        }

        #endregion
    }
}
