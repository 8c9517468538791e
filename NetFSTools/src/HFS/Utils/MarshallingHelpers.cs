/*
 * Reads big-endian on-disk values and structures out of segments. The ReadInt methods read at a
 * native pointer plus an offset with Marshal and reverse the bytes through BigEndianConverter.
 * SizeOf gives a key's on-disk length so callers can find the record that follows it.
 * PtrToStructure creates an object of the requested type without running constructors, slices the
 * segment at the offset, and fills each field returned by GetFields in declaration order through
 * ProcessField, which returns the running byte count. Field lists are cached per type in static
 * dictionaries behind one lock.
 */
using Common;
using NetFSTools.HFS.DataStructures.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace NetFSTools.HFS.Utils
{
    /// <summary>
    /// Reverses byte order regardless of host endianness. Example: GetUInt16(0x0102) returns
    /// 0x0201.
    /// </summary>
    public static class BigEndianConverter
    {
        public static Int16 GetInt16(Int16 value)
        {
            return BitConverter.ToInt16(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        public static Int32 GetInt32(Int32 value)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        public static Int64 GetInt64(Int64 value)
        {
            return BitConverter.ToInt64(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        public static UInt16 GetUInt16(UInt16 value)
        {
            return BitConverter.ToUInt16(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        public static UInt32 GetUInt32(UInt32 value)
        {
            return BitConverter.ToUInt32(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        public static UInt64 GetUInt64(UInt64 value)
        {
            return BitConverter.ToUInt64(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        public static byte[] GetReversedBytes(byte[] value)
        {
            return value.Reverse().ToArray();
        }
    }

    public class CustomMarshalerException : Exception
    {
        public CustomMarshalerException(string message) : base(message) 
        {

        }
    }
    public static partial class CustomMarshaler
    {
        #region Metadata cache

        /// <summary>
        /// The static caches are shared by all threads, and the shown accesses to them happen
        /// inside lock (__Sync), since Dictionary is not thread-safe.
        /// </summary>
        private static readonly Object __Sync = new object();
        private static readonly IDictionary<Type, FieldInfo[]> __TypeToFieldsMap = new Dictionary<Type, FieldInfo[]>();
        private static readonly IDictionary<FieldInfo, System.Object[]> __FieldToAttributesMap = new Dictionary<FieldInfo, object[]>();
        private static readonly IDictionary<FieldInfo, Type> __FieldToArrayItemTypeMap = new Dictionary<FieldInfo, Type>();

        #endregion


        #region Overloads

        public static Int16 ReadInt16(nint ptr)
        {
            return ReadInt16(ptr, 0);
        }

        public static Int32 ReadInt32(nint ptr)
        {
            return ReadInt32(ptr, 0);
        }

        public static Int64 ReadInt64(nint ptr)
        {
            return ReadInt64(ptr, 0);
        }

        #endregion

        #region

        /// <summary>
        /// Marshal reads in host order; the swap turns a big-endian on-disk value into its numeric
        /// value on a little-endian host.
        /// </summary>
        public static short ReadInt16(nint ptr, int offset)
        {
            return BigEndianConverter.GetInt16(Marshal.ReadInt16(ptr, offset));
        }

        public static int ReadInt32(nint ptr, int offset)
        {
            return BigEndianConverter.GetInt32(Marshal.ReadInt32(ptr, offset));
        }

        public static long ReadInt64(nint ptr, int offset)
        {
            return BigEndianConverter.GetInt64(Marshal.ReadInt64(ptr, offset));
        }
        #endregion

        /// <summary>
        /// Gives a key's byte length: extent keys are fixed at 12 and 8, and other keys take
        /// keyLength + 2, with an odd keyLength on HfsCatalogKey rounded down by one. Example: an
        /// HfsCatalogKey with keyLength 9 gives 10. Any failure, such as a type without a keyLength
        /// field, becomes CustomMarshalerException.
        /// </summary>
        public static int SizeOf(object structure)
        {
            try
            {
                if (structure.GetType() == typeof(HfsPlusExtentKey))
                {
                    return 12;
                }
                if (structure.GetType() == typeof(HfsExtentKey))
                {
                    return 8;
                }

                UInt16 keyLength = Convert.ToUInt16(structure.GetType().GetField("keyLength").GetValue(structure));
                int size = keyLength + 2;

                if (structure.GetType() == typeof(HfsCatalogKey))
                {
                    size -= (keyLength % 2 == 0) ? 0 : 1;
                }

                return size;
            }
            catch
            {
                throw new CustomMarshalerException("CustomMarshaler.SizeOf method failed.");
            }
        }

        public static object PtrToStructure(Segment seg, Type structureType)
        {
            var offset = 0;
            return PtrToStructure(seg, structureType, ref offset);
        }

        /// <summary>
        /// The offset is copied, so the caller's value does not advance. Any failure is rethrown as
        /// CustomMarshalerException, which the HFS scanners catch to skip an offset.
        /// </summary>
        public static object PtrToStructure(Segment seg, Type structureType, int offset)
        {
            try
            {
                var fieldOffset = offset;
                return PtrToStructure(seg, structureType, ref fieldOffset);
            }
            catch
            {
                throw new CustomMarshalerException("O-o-o-ps. There is some trouble with a CustomMarshaler.");
            }

        }

        private static object PtrToStructure(Segment seg, Type structureType, ref int offset)
        {
            // GetUninitializedObject skips constructors, so any field that ProcessField does not
            // set keeps its zero or null value.
            var structure = FormatterServices.GetUninitializedObject(structureType);
            Int32 size = 0;

            var data = seg;
            if (offset > 0)
            {
                data = seg.Slice((uint)offset);
            }
            
            lock (__Sync)
            {
                var fields = Common.Helper.GetViaCache(__TypeToFieldsMap, structureType, structureType.GetFields);
                // Reflection does not promise field order, so fields are sorted by metadata token
                // to follow declaration order. The cached array is sorted in place, which the lock
                // also protects.
                Array.Sort(fields, (first, second) => first.MetadataToken.CompareTo(second.MetadataToken));

                foreach (FieldInfo finfo in fields)
                    size = ProcessField(structureType, finfo, structure, data, size);
            }

            // Advances the ref offset by the bytes consumed.
            offset = offset + size;

            return structure;
        }
    }
}
