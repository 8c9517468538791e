/*
 * Static helpers shared by the EWF image code. They convert section kinds to and from their
 * lowercase text names and map a compression level to a number. They also build native Segment
 * buffers from managed byte arrays, do top-bit arithmetic on 32-bit values and wrap work so a
 * resource is disposed when it fails. GetString and FromString are near inverses: FromString also
 * accepts "disk" as Volume and turns unrecognised text into Unknown instead of throwing. GetString
 * throws for any kind it has no case for.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using Common;
using EWFLib.Sections;

namespace EWFLib
{
    public static class EWFHelper
    {
        /// <summary>
        /// Prefixes the message with the current local time and the calling member's name, which
        /// the compiler fills in through CallerMemberName unless the caller passes one.
        /// </summary>
        internal static string ErrorMsg(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            Check.Requires(message != null, "message");
            return $"[{DateTime.Now}] {caller}: {message}";
        }

        /// <summary>
        /// None, Fast and Best give 0, 1 and 6; any other enum value, including an undefined cast,
        /// throws.
        /// </summary>
        public static short ToLevel(this EWFCompressionLevel level)
        {
            switch (level)
            {
                case EWFCompressionLevel.None:
                    return 0;
                case EWFCompressionLevel.Fast:
                    return 1;
                case EWFCompressionLevel.Best:
                    return 6;
                default:
                    throw new ArgumentOutOfRangeException(nameof(level));
            }
        }

        /// <summary>
        /// Because T is a struct, Select(item =&gt; item) copies each element by value into a new
        /// list, so adding, removing or replacing elements in the result leaves the source list
        /// unchanged; the copy is shallow for any reference fields inside T.
        /// </summary>
        public static List<T> Clone<T>(this List<T> listToClone) where T : struct
        {
            Check.Requires(listToClone != null, "listToClone");
            return listToClone.Select(item => item).ToList();
        }

        internal static string GetString(this SectionType type)
        {
            switch (type)
            {
                case SectionType.Header:
                    return "header";
                case SectionType.Header2:
                    return "header2";
                case SectionType.Volume:
                    return "volume";
                case SectionType.Sectors:
                    return "sectors";
                case SectionType.Table:
                    return "table";
                case SectionType.Table2:
                    return "table2";
                case SectionType.Data:
                    return "data";
                case SectionType.Error2:
                    return "error2";
                case SectionType.Digest:
                    return "digest";
                case SectionType.Hash:
                    return "hash";
                case SectionType.Next:
                    return "next";
                case SectionType.Done:
                    return "done";
                case SectionType.Ltree:
                    return "ltree";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        internal static SectionType FromString(string sectionStr)
        {
            Check.Requires(sectionStr != null, "sectionStr");
            switch (sectionStr)
            {
                case "header":
                    return SectionType.Header;
                case "header2":
                    return SectionType.Header2;
                case "volume":
                case "disk":
                    return SectionType.Volume;
                case "sectors":
                    return SectionType.Sectors;
                case "table":
                    return SectionType.Table;
                case "table2":
                    return SectionType.Table2;
                case "data":
                    return SectionType.Data;
                case "error2":
                    return SectionType.Error2;
                case "digest":
                    return SectionType.Digest;
                case "hash":
                    return SectionType.Hash;
                case "done":
                    return SectionType.Done;
                case "next":
                    return SectionType.Next;
                case "ltree":
                    return SectionType.Ltree;
                default:
                    return SectionType.Unknown;
            }
        }

        /// <summary>
        /// Array.Resize pads with zero bytes or truncates to exactly 16, e.g. "table" (5 ASCII
        /// bytes) becomes those 5 bytes followed by 11 zero bytes; every name GetString returns
        /// fits in 16.
        /// </summary>
        internal static byte[] GetSectionHeaderString(SectionType type)
        {
            var valueStr = type.GetString();
            var headerBytes = Encoding.ASCII.GetBytes(valueStr);
            Array.Resize(ref headerBytes, 16);
            return headerBytes;
        }

        /// <summary>
        /// Allocates a Segment of exactly the array's length and copies all bytes into it.
        /// </summary>
        public static Segment GetSegment(this byte[] arr)
        {
            Check.Requires(arr != null, "arr");
            var segment = new Segment(arr.Length);
            Segment.CopyBytesToSegment(arr, segment);
            return segment;
        }

        /// <summary>
        /// Concatenates the arrays in argument order, e.g. arrays of 3 and 5 bytes land at offsets
        /// 0 and 3 of an 8-byte segment. If a copy throws, the segment is disposed before
        /// rethrowing, so the caller never receives a half-filled buffer. A null inner array throws
        /// in Sum, before anything is allocated.
        /// </summary>
        public static Segment SegmentFromBytesArrays(params byte[][] arrays)
        {
            Check.Requires(arrays != null, "arrays");
            var segment = new Segment(arrays.Sum(x => x.Length));
            try
            {
                int offset = 0;
                foreach (var bytes in arrays)
                {
                    System.Runtime.InteropServices.Marshal.Copy(bytes, 0, segment.Data + offset, bytes.Length);
                    offset += bytes.Length;
                }
            }
            catch
            {
                segment.Dispose();
                throw;
            }

            return segment;
        }

        /// <summary>
        /// Shallow copy: each key and value reference is added to a fresh ExpandoObject, so nested
        /// objects are shared with the original.
        /// </summary>
        public static ExpandoObject Clone(ExpandoObject obj)
        {
            Check.Requires(obj != null, "obj");
            dynamic copy = new ExpandoObject();
            foreach (var item in obj)
                ((IDictionary<string, object>)copy).Add(item);
            return copy;
        }

        /// <summary>
        /// Sets bit 31, e.g. 5 becomes 0x8000_0005; ClearMsb turns it back into 5 and CheckMsb
        /// reports whether it is set.
        /// </summary>
        public static uint SetMsb(uint val)
        {
            return val | 0x8000_0000;
        }

        /// <summary>
        /// Disposes items in enumeration order; an exception from one item ends the loop there.
        /// </summary>
        public static void Dispose<TDisposable>(this IEnumerable<TDisposable> disposables) where TDisposable: IDisposable
        {
            foreach (var disposable in disposables)
                disposable.Dispose();
        }

        public static uint ClearMsb(uint val)
        {
            return val & 0x7fff_ffff;
        }

        public static bool CheckMsb(uint val)
        {
            return (val & 0x8000_0000) != 0;
        }

        /// <summary>
        /// Returns the block's result and leaves ownership with the caller on success; if the block
        /// throws, the resource is disposed and the original exception is rethrown.
        /// </summary>
        public static TRes TryOrDispose<TRes, TDisposable>(
            this TDisposable disposable,
            Func<TRes> block
        ) where TDisposable : IDisposable
        {
            try
            {
                return block();
            }
            catch (Exception)
            {
                disposable.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A new random GUID as 32 uppercase hex digits with the hyphens removed.
        /// </summary>
        public static string EwfUuid()
        {
            return Guid.NewGuid().ToString().ToUpper().Replace("-", "");
        }
    }
}
