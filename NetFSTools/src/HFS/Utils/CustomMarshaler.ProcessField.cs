using Common;
using NetFSTools.HFS.DataStructures.Native;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace NetFSTools.HFS.Utils
{
    public static partial class CustomMarshaler
    {
        /// <summary>
        /// Reads one big-endian field at byte <paramref name="offset"/> of <paramref name="data"/> into
        /// <paramref name="structure"/> and returns the offset after it. Nested structures and ByValArray
        /// arrays are read in place; a string is the key's node name: a Pascal string (length byte)
        /// in an HFS key, an HFSUniStr255 (length word, UTF-16BE) in an HFS+ key.
        /// </summary>
        private static int ProcessField(Type structureType, FieldInfo finfo, object structure, Segment data, int offset)
        {
            Type fieldType = finfo.FieldType;
            object value;
            if (fieldType == typeof(string))
            {
                value = ReadNodeName(structureType, data, ref offset);
            }
            else if (fieldType.IsArray)
            {
                var attributes = Common.Helper.GetViaCache(__FieldToAttributesMap, finfo, () => finfo.GetCustomAttributes(typeof(MarshalAsAttribute), false));
                Type itemType = Common.Helper.GetViaCache(__FieldToArrayItemTypeMap, finfo, fieldType.GetElementType);
                if (attributes.Length == 0)
                {
                    throw new CustomMarshalerException("CustomMarshaler.ProcessField method. Array field " + finfo.Name + " has no MarshalAs size.");
                }
                var items = Array.CreateInstance(itemType, ((MarshalAsAttribute)attributes[0]).SizeConst);
                for (int i = 0; i < items.Length; i++)
                {
                    items.SetValue(ReadValue(itemType, data, ref offset), i);
                }
                value = items;
            }
            else
            {
                value = ReadValue(fieldType, data, ref offset);
            }

            finfo.SetValue(structure, value);
            return offset;
        }

        private static object ReadValue(Type type, Segment data, ref int offset)
        {
            if (!type.IsPrimitive)
            {
                return PtrToStructure(data, type, ref offset);
            }

            int length = Marshal.SizeOf(type);
            if ((ulong)(offset + length) > data.Size)
            {
                throw new CustomMarshalerException("CustomMarshaler.ReadValue method. Read past the end of the segment.");
            }
            long raw = length switch
            {
                1 => Marshal.ReadByte(data.Data, offset),
                2 => ReadInt16(data.Data, offset),
                4 => ReadInt32(data.Data, offset),
                _ => ReadInt64(data.Data, offset),
            };
            offset += length;

            return type == typeof(byte) ? (byte)raw : type == typeof(sbyte) ? (sbyte)raw
                : type == typeof(short) ? (short)raw : type == typeof(ushort) ? (ushort)raw
                : type == typeof(int) ? (int)raw : type == typeof(uint) ? (uint)raw
                : type == typeof(long) ? raw : (object)(ulong)raw;
        }

        private static string ReadNodeName(Type structureType, Segment data, ref int offset)
        {
            bool pascal = structureType == typeof(HfsCatalogKey);
            int count = pascal ? Marshal.ReadByte(data.Data, offset) : (ushort)ReadInt16(data.Data, offset);
            int start = offset + (pascal ? 1 : 2);
            int length = pascal ? count : count * 2;
            if (count > 255 || (ulong)(start + length) > data.Size)
            {
                throw new CustomMarshalerException("CustomMarshaler.ReadNodeName method. Bad node name length.");
            }

            byte[] bytes = new byte[length];
            Marshal.Copy(data.Data + start, bytes, 0, length);
            offset = start + length;
            return pascal ? Encoding.GetEncoding(10000).GetString(bytes) : Encoding.BigEndianUnicode.GetString(bytes);
        }
    }
}
