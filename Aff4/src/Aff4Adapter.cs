using System.Diagnostics;
using System.Runtime.InteropServices;
using Common;
using Microsoft.Win32.SafeHandles;

namespace Aff4
{
    /// <summary>
    /// Wraps one native AFF4 stream and the file it lives in. The native library does its file I/O
    /// by calling back into ReadFunction, WriteFunction and the size delegate, so the file handle
    /// must stay open until the native stream is closed.
    /// </summary>
    public class Aff4Adapter : IDisposable
    {
        /// <summary>
        /// Cdecl must match the native side; a mismatched calling convention corrupts the stack on
        /// every callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long ReadFunctionDelegate(nint dstBuffer, long length, long offset);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long WriteFunctionDelegate(nint srcBuffer, long length, long offset);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long SizeDelegate();

        // The "native" aff4 object pointer
        private nint? __Aff4Stream;

        // To read and write to the file from the native code, we need a few properties that are not accessible from the filestream.
        // So we extract tose properties from the filestream, and store it in these members
        // We can then call the native functions with those members, allowing the native code to read and write to the disk
        private (FileStream? FileStream, SafeFileHandle? Handle) __NativeFile;

        // need to keep track of the size of the file manually because we mess around with the "native" properties
        private long __NativeFileActualSize;

        // These members store the metadatas
        public readonly Aff4Metadata Metadata;
        /// <summary>
        /// Filled by ReadMetaData only when an existing container is opened; on a newly created
        /// container it keeps its default value, so every hash reads as "".
        /// </summary>
        public readonly Aff4ImageStreamHashes Hashes;

        // to prevent GC. We need these function pointers to stay valid
        private readonly ReadFunctionDelegate __ReadFunction;
        /// <summary>
        /// Holding these delegates in fields keeps them alive while native code still holds the
        /// function pointers made from them. A delegate that had already been collected would crash
        /// the callback.
        /// </summary>
        private readonly WriteFunctionDelegate __WriteFunction;
        private readonly SizeDelegate __SizeFunction;

        /// <summary>
        /// True until the first Write or WriteGap. They use it to call OpenLastSegment once before
        /// writing to a container that was opened for reading.
        /// </summary>
        private bool __OpenForRead;

        /// <summary>
        /// dwMoveMethod 0 is FILE_BEGIN, so offsets are absolute from the start of the file.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove,
            out long lpNewFilePointer, uint dwMoveMethod);

        [DllImport("kernel32.dll")]
        private static extern bool WriteFile(
            SafeFileHandle hFile,
            nint lpBuffer,
            int nNumberOfBytesToWrite,
            out int lpNumberOfBytesWritten,
            nint lpOverlapped);

        [DllImport("kernel32.dll")]
        private static extern bool ReadFile(SafeFileHandle hFile, nint lpBuffer, int nNumberOfBytesToRead,
            out int lpNumberOfBytesRead, nint lpOverlapped);

        /// <summary>
        /// Opens an existing AFF4 container stream.
        /// </summary>
        /// <param name="filepath">The file path.</param>
        /// <returns></returns>
        public static Aff4Adapter OpenExisting(string filepath)
        {
            // Throws IOException if the native library cannot open the file as AFF4.
            return new Aff4Adapter(filepath);
        }

        /// <summary>
        /// Creates a new AFF4 container stream.
        /// </summary>
        /// <param name="filepath">The file path.</param>
        /// <param name="aff4Metadata">Disk Information</param>
        /// <returns></returns>
        public static Aff4Adapter CreateNew(string filepath, Aff4Metadata aff4Metadata = default)
        {
            // A default aff4Metadata has every string pointer zero, so all text fields read as ""
            // and pass the length checks.
            return new Aff4Adapter(filepath, aff4Metadata);
        }

        [DllImport("AFF4Lib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint OpenAFF4(ReadFunctionDelegate readFunction, WriteFunctionDelegate writeFunction,
            SizeDelegate sizeDelegate);

        [DllImport("AFF4Lib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateAFF4(ReadFunctionDelegate readFunction, WriteFunctionDelegate writeFunction,
            SizeDelegate sizeDelegate, ref Aff4Metadata aff4MetaData);

        [DllImport("AFF4Lib.dll", EntryPoint = "Size", CallingConvention = CallingConvention.Cdecl)]
        private static extern long SizeInternal(nint aff4Stream);

        [DllImport("AFF4Lib.dll", EntryPoint = "Read", CallingConvention = CallingConvention.Cdecl)]
        private static extern long ReadInternal(nint aff4Stream, nint buffer, long bufferLength, long offset);

        [DllImport("AFF4Lib.dll", EntryPoint = "Write", CallingConvention = CallingConvention.Cdecl)]
        private static extern long WriteInternal(nint aff4Stream, nint buffer, long bufferLength, long offset);

        /// <summary>
        /// Records a length of the image at the offset without passing any buffer to the library.
        /// </summary>
        [DllImport("AFF4Lib.dll", EntryPoint = "WriteGap", CallingConvention = CallingConvention.Cdecl)]
        public static extern long WriteGapInternal(nint aff4Stream, long bufferLength, long offset);

        [DllImport("AFF4Lib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long OpenLastSegment(nint aff4Stream);

        [DllImport("AFF4Lib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Close(nint aff4Stream);

        [DllImport("AFF4Lib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ReadMetaData(nint aff4Stream, ref Aff4Metadata metaData,
            ref Aff4ImageStreamHashes hashes);

        [DllImport("AFF4Lib.dll", EntryPoint = "SetImageStreamHashes", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetImageStreamHashesInternal(nint aff4Stream, ref Aff4ImageStreamHashes hashes);

        /// <summary>
        /// Constructor used when opening AFF4 container. Reads Evidence Disk information
        /// from AFF4 container and populates metadata variable.
        /// </summary>
        /// <param name="filePath">Name of the AFF4 container.</param>
        private Aff4Adapter(string filePath)
        {
            __ReadFunction = ReadFunction;
            __WriteFunction = WriteFunction;
            // The native side gets its size from this field rather than from the FileStream,
            // because writes through the raw handle bypass the stream.
            __SizeFunction = () => __NativeFileActualSize;

            var timer = Stopwatch.StartNew();

            try
            {
                // FileMode.OpenOrCreate creates an empty file if the path is missing, and OpenAFF4
                // then fails on it. FileShare.Read lets other readers in while this handle is
                // open.
                __NativeFile.FileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                __NativeFile.Handle = __NativeFile.FileStream.SafeFileHandle;
            }
            catch (UnauthorizedAccessException)
            {
                // On a read-only file or share, open for reading only. A later Write would then
                // fail when WriteFile reports an error.
                __NativeFile.FileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
                __NativeFile.Handle = __NativeFile.FileStream.SafeFileHandle;
            }

            __NativeFileActualSize = __NativeFile.FileStream.Length;

            timer.Restart();

            // call native API to open AFF4 container
            __Aff4Stream = OpenAFF4(__ReadFunction, __WriteFunction, __SizeFunction);
            // A zero handle means the native open failed. The file handle stays open here because
            // the constructor throws before Dispose can ever be reached.
            if (__Aff4Stream == IntPtr.Zero)
            {
                throw new IOException();
            }

            __OpenForRead = true;

            // These are structs, so they must be assigned before they can be passed by ref to
            // ReadMetaData.
            Metadata = new Aff4Metadata();
            Hashes = new Aff4ImageStreamHashes();

            timer.Restart();

            // call native API to get AFF4 evidence disk information from container
            ReadMetaData(Stream, ref Metadata, ref Hashes);
        }

        /// <summary>
        /// Constructor used when creating new AFF4 container. Metadata object is used to write
        /// disk information into AFF4 container.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="metadata">Containing File Name, Caser Number, Examiner Name and Description.</param>
        /// <exception cref="IOException"></exception>
        private Aff4Adapter(string filePath, Aff4Metadata metadata)
        {
            __ReadFunction = ReadFunction;
            __WriteFunction = WriteFunction;
            __SizeFunction = () => __NativeFileActualSize;

            // The check runs before CreateFile, so metadata that is too long never truncates or
            // creates the target file.
            Aff4Metadata.CheckMetadataLength(metadata);

            // CreateFile truncates any existing file at this path.
            __NativeFile.FileStream = CreateFile(filePath);
            __NativeFile.Handle = __NativeFile.FileStream.SafeFileHandle;
            __NativeFileActualSize = __NativeFile.FileStream.Length;

            // call native API to open/create AFF4 container and write metadata into container
            __Aff4Stream = CreateAFF4(__ReadFunction, __WriteFunction, __SizeFunction, ref metadata);
            if (__Aff4Stream == IntPtr.Zero)
            {
                throw new IOException();
            }

            __OpenForRead = false;

            // The unmanaged strings behind the metadata pointers are shared with this copy and are
            // never freed here.
            Metadata = metadata;
        }

        /// <summary>
        /// After Dispose the handle is null, so every native call made through Stream throws
        /// ObjectDisposedException instead of passing a dead pointer.
        /// </summary>
        private nint Stream => __Aff4Stream ?? throw new ObjectDisposedException(nameof(Aff4Adapter));

        /// <summary>
        /// Writes the specified number of bytes to the AFF4 container's stream from the specified buffer.
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="length"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public void Write(Segment segment, long length, long offset)
        {
            // This runs only on the first write after an open for reading. Every later write goes
            // straight to WriteInternal.
            if (__OpenForRead)
            {
                // This switches from read to write mode, and will allow the library to correctly continue the stream and keep the segments in the correct order (sorted by number)
                OpenLastSegment(Stream);
                __OpenForRead = false;
            }

            // A native write that reports fewer bytes than requested is raised to the caller.
            if (WriteInternal(Stream, segment.Data, length, offset) != length)
            {
                throw new IOException("Write failed");
            }
        }

        public void WriteGap(long length, long offset)
        {
            if (__OpenForRead)
            {
                OpenLastSegment(Stream);
                __OpenForRead = false;
            }

            if (WriteGapInternal(Stream, length, offset) != length)
            {
                throw new IOException("Write failed");
            }
        }

        /// <summary>
        /// Reads the specified number of bytes from the AFF4 container's stream into the specified buffer.
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="length"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public long Read(Segment segment, long length, long offset)
        {
            return ReadInternal(Stream, segment.Data, length, offset);
        }

        /// <summary>
        /// This is a callback from native code. Its offset is an absolute position in the container
        /// file, not an offset in the image stream.
        /// </summary>
        private long ReadFunction(nint dstBuffer, long length, long offset)
        {
            if (__NativeFile.FileStream == null || __NativeFile.Handle == null)
            {
                throw new ObjectDisposedException(nameof(Aff4Adapter));
            }

            // The move method is from the start of the file. A seek that fails leaves result
            // unequal to offset, and that is treated as failure.
            SetFilePointerEx(__NativeFile.Handle, offset, out var result, 0);

            if (result != offset)
            {
                throw new IOException("Seek failed");
            }

            // Length is narrowed to int, so a single request larger than int.MaxValue wraps
            // around.
            if (ReadFile(__NativeFile.Handle, dstBuffer, (int)length, out var readLength, IntPtr.Zero) != true)
            {
                throw new IOException("ReadFile failed");
            }

            return readLength;
        }

        private long WriteFunction(nint srcBuffer, long length, long offset)
        {
            if (__NativeFile.FileStream == null || __NativeFile.Handle == null)
            {
                throw new ObjectDisposedException(nameof(Aff4Adapter));
            }

            SetFilePointerEx(__NativeFile.Handle, offset, out var result, 0);

            if (result != offset)
            {
                throw new IOException("Seek failed");
            }

            if (WriteFile(__NativeFile.Handle, srcBuffer, (int)length, out var actualLength, IntPtr.Zero) != true)
            {
                throw new IOException("WriteFile failed");
            }

            // hack to trick the native code into believing the file has the correct size at all time
            __NativeFileActualSize = Math.Max(__NativeFileActualSize, offset + length);

            return actualLength;
        }

        public void SetImageStreamHashes(Aff4ImageStreamHashes hashes)
        {
            SetImageStreamHashesInternal(Stream, ref hashes);
        }

        private static FileStream CreateFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                // Both branches truncate. This one only skips creating the directory.
                return File.Create(filePath);
            }
            else
            {
                // The null-forgiving operator assumes the path has a parent; a bare root path
                // would throw here.
                Directory.CreateDirectory(Directory.GetParent(filePath)!.FullName);

                return File.Create(filePath);
            }
        }

        /// <summary>
        /// Return the size of the AFF4 container's stream in bytes.
        /// </summary>
        public ulong Size
        {
            get
            {
                try
                {
                    // A disposed adapter makes Stream throw, and the catch turns that into a size
                    // of 0.
                    return (ulong)SizeInternal(Stream);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The native stream is closed first, because closing it may still call back into the file
        /// handle for its final writes.
        /// </summary>
        public void Dispose()
        {
            if (__Aff4Stream != null)
            {
                Close(__Aff4Stream.Value);
                __Aff4Stream = null;
            }

            if (__NativeFile.FileStream != null)
            {
                __NativeFile.FileStream?.Dispose();
                __NativeFile.FileStream = null;
            }

            // The FileStream owns the handle and has closed it; Mono throws on a second Dispose.
            if (__NativeFile.Handle != null)
            {
                if (!__NativeFile.Handle.IsClosed)
                    __NativeFile.Handle.Dispose();
                __NativeFile.Handle = null;
            }
        }
    }
}
