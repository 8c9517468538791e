using System;
using System.Runtime.InteropServices;
using Common;
using Common.Hashing;

namespace NetFSTools
{
    /// <summary>
    /// BY_HANDLE_FILE_INFORMATION as the native helper fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// Handle calls into the native helper for handles that OpenDeviceWRO/WRW return, a zero-data
    /// check, and the incremental hashes behind ClientChecksum, whose running state can be saved to
    /// a buffer and restored.
    /// </summary>
    public static class WinHelpers
    {
        [DllImport("LLHelpers.dll", EntryPoint = "CloseDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinCloseHandle(nint handle);

        [DllImport("LLHelpers.dll", EntryPoint = "WinGetFileSizeEx", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinGetFileSizeEx(nint handle, out long fileSize);

        [DllImport("LLHelpers.dll", EntryPoint = "WinSetZeroRange", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinSetZeroRange(nint handle, long offset, long length);

        [DllImport("LLHelpers.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetFileInformationByHandle(nint handle, out ByHandleFileInformation info);

        /// <summary>
        /// The zero check scans memory directly, so there is no pattern to prepare.
        /// </summary>
        public static void InitializeZeroPattern()
        {
        }

        public static unsafe bool AreSectorsEqualWithZero(Segment data, long size)
        {
            byte* p = (byte*)data.Data;
            long i = 0;
            for (; i + 8 <= size; i += 8)
                if (*(ulong*)(p + i) != 0)
                    return false;
            for (; i < size; i++)
                if (p[i] != 0)
                    return false;
            return true;
        }

        #region Hashes

        /// <summary>
        /// A running MD5 or SHA-1: the chaining words, the bytes hashed so far and the unfinished
        /// 64-byte block.
        /// </summary>
        private sealed class HashContext
        {
            public readonly bool Sha1;
            public uint[] H;
            public ulong Length;
            public byte[] Block = new byte[64];

            public HashContext(bool sha1)
            {
                Sha1 = sha1;
                H = sha1 ? new uint[] { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0 }
                         : new uint[] { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476 };
            }

            public void Update(byte[] data, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    Block[(int)(Length++ % 64)] = data[i];
                    if (Length % 64 == 0)
                        Compress(Block);
                }
            }

            public void Compress(byte[] block)
            {
                if (Sha1) __Sha1Block(H, block); else __Md5Block(H, block);
            }
        }

        private static readonly uint[] __Md5K = new uint[64];
        private static readonly int[] __Md5R = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };

        static WinHelpers()
        {
            for (int i = 0; i < 64; i++)
                __Md5K[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
        }

        private static uint __Rol(uint x, int n) => (x << n) | (x >> (32 - n));

        private static void __Md5Block(uint[] h, byte[] block)
        {
            uint a = h[0], b = h[1], c = h[2], d = h[3];
            for (int i = 0; i < 64; i++)
            {
                uint f;
                int g;
                switch (i / 16)
                {
                    case 0: f = (b & c) | (~b & d); g = i; break;
                    case 1: f = (d & b) | (~d & c); g = (5 * i + 1) % 16; break;
                    case 2: f = b ^ c ^ d; g = (3 * i + 5) % 16; break;
                    default: f = c ^ (b | ~d); g = (7 * i) % 16; break;
                }
                uint t = d;
                d = c;
                c = b;
                b += __Rol(a + f + __Md5K[i] + BitConverter.ToUInt32(block, g * 4), __Md5R[(i / 16) * 4 + i % 4]);
                a = t;
            }
            h[0] += a; h[1] += b; h[2] += c; h[3] += d;
        }

        private static void __Sha1Block(uint[] h, byte[] block)
        {
            uint[] w = new uint[80];
            for (int i = 0; i < 16; i++)
                w[i] = (uint)(block[i * 4] << 24 | block[i * 4 + 1] << 16 | block[i * 4 + 2] << 8 | block[i * 4 + 3]);
            for (int i = 16; i < 80; i++)
                w[i] = __Rol(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
            uint a = h[0], b = h[1], c = h[2], d = h[3], e = h[4];
            for (int i = 0; i < 80; i++)
            {
                uint f = i < 20 ? ((b & c) | (~b & d)) + 0x5A827999
                       : i < 40 ? (b ^ c ^ d) + 0x6ED9EBA1
                       : i < 60 ? ((b & c) | (b & d) | (c & d)) + 0x8F1BBCDC
                       : (b ^ c ^ d) + 0xCA62C1D6;
                uint t = __Rol(a, 5) + f + e + w[i];
                e = d; d = c; c = __Rol(b, 30); b = a; a = t;
            }
            h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e;
        }

        private static HashContext __Context(IntPtr hashObj) => (HashContext)GCHandle.FromIntPtr(hashObj).Target;

        public static IntPtr HashCreateObj(HashType hashType)
        {
            bool sha1 = hashType == HashType.SHA1;
            if (!sha1 && hashType != HashType.MD5)
                throw new NotSupportedException(hashType.ToString());
            return GCHandle.ToIntPtr(GCHandle.Alloc(new HashContext(sha1)));
        }

        public static void HashDestroyObj(IntPtr hashObj)
        {
            GCHandle.FromIntPtr(hashObj).Free();
        }

        public static void HashUpdate(IntPtr hashObj, IntPtr data, ulong length)
        {
            HashContext context = __Context(hashObj);
            byte[] buffer = new byte[(int)Math.Min(length, 1 << 20)];
            for (ulong done = 0; done < length; )
            {
                int count = (int)Math.Min((ulong)buffer.Length, length - done);
                Marshal.Copy(data + (int)done, buffer, 0, count);
                context.Update(buffer, count);
                done += (ulong)count;
            }
        }

        /// <summary>
        /// Pads the running state (ClientChecksum.Digest saves and restores it around this call). Lower-case hex.
        /// </summary>
        public static string HashGetFinalDigest(IntPtr hashObj)
        {
            HashContext context = __Context(hashObj);
            ulong bits = context.Length * 8;
            byte[] padding = new byte[(int)(64 - (context.Length + 8) % 64) + 8];
            padding[0] = 0x80;
            for (int i = 0; i < 8; i++)
                padding[padding.Length - 8 + i] = (byte)(context.Sha1 ? bits >> (56 - 8 * i) : bits >> (8 * i));
            context.Update(padding, padding.Length);
            var digest = new System.Text.StringBuilder();
            foreach (uint word in context.H)
                for (int i = 0; i < 4; i++)
                    digest.Append(((byte)(context.Sha1 ? word >> (24 - 8 * i) : word >> (8 * i))).ToString("x2"));
            return digest.ToString();
        }

        /// <summary>
        /// Writes the byte count, the chaining words and the unfinished block; returns 0 on success.
        /// </summary>
        public static int HashSerializeStateToBuffer(HashType hashType, IntPtr hashObj, IntPtr buffer, ulong bufferSize)
        {
            HashContext context = __Context(hashObj);
            if (context.Sha1 != (hashType == HashType.SHA1) || bufferSize < (ulong)(8 + 4 * context.H.Length + 64))
                return 1;
            Marshal.WriteInt64(buffer, 0, (long)context.Length);
            for (int i = 0; i < context.H.Length; i++)
                Marshal.WriteInt32(buffer, 8 + 4 * i, (int)context.H[i]);
            Marshal.Copy(context.Block, 0, buffer + 8 + 4 * context.H.Length, 64);
            return 0;
        }

        public static int HashGetStateFromBuffer(HashType hashType, IntPtr hashObj, IntPtr buffer, ulong bufferSize)
        {
            HashContext context = __Context(hashObj);
            if (context.Sha1 != (hashType == HashType.SHA1) || bufferSize < (ulong)(8 + 4 * context.H.Length + 64))
                return 1;
            context.Length = (ulong)Marshal.ReadInt64(buffer, 0);
            for (int i = 0; i < context.H.Length; i++)
                context.H[i] = (uint)Marshal.ReadInt32(buffer, 8 + 4 * i);
            Marshal.Copy(buffer + 8 + 4 * context.H.Length, context.Block, 0, 64);
            return 0;
        }

        #endregion
    }
}
