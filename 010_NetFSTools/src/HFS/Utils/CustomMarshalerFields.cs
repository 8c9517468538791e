using Common;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.Utils
{
    public static partial class CustomMarshaler
    {
        /// <summary>
        /// Reads one field of a big-endian structure at byte offset, stores it in obj and returns
        /// the offset behind it. Fields follow each other without padding; an array field takes
        /// its length from MarshalAs SizeConst; enums are read as their underlying type and nested
        /// structures field by field.
        /// </summary>
        private static int ProcessField(Type structureType, FieldInfo finfo, object obj, Segment data, int offset)
        {
            Type fieldType = finfo.FieldType;
            if (!fieldType.IsArray)
            {
                finfo.SetValue(obj, ReadValue(fieldType, data, ref offset));
                return offset;
            }

            var marshalAs = (MarshalAsAttribute)Common.Helper.GetViaCache(__FieldToAttributesMap, finfo,
                () => finfo.GetCustomAttributes(typeof(MarshalAsAttribute), false)).SingleOrDefault()
                ?? throw new CustomMarshalerException($"{structureType.Name}.{finfo.Name}: an array field needs MarshalAs SizeConst.");
            Type itemType = Common.Helper.GetViaCache(__FieldToArrayItemTypeMap, finfo, fieldType.GetElementType);

            Array array = Array.CreateInstance(itemType, marshalAs.SizeConst);
            for (int i = 0; i < array.Length; i++)
            {
                array.SetValue(ReadValue(itemType, data, ref offset), i);
            }
            finfo.SetValue(obj, array);
            return offset;
        }

        private static object ReadValue(Type type, Segment data, ref int offset)
        {
            if (type.IsEnum)
            {
                return Enum.ToObject(type, ReadValue(Enum.GetUnderlyingType(type), data, ref offset));
            }

            object value;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                    value = Marshal.ReadByte(data.Data, offset);
                    offset += 1;
                    return value;
                case TypeCode.SByte:
                    value = (sbyte)Marshal.ReadByte(data.Data, offset);
                    offset += 1;
                    return value;
                case TypeCode.Int16:
                    value = ReadInt16(data.Data, offset);
                    offset += 2;
                    return value;
                case TypeCode.UInt16:
                    value = (ushort)ReadInt16(data.Data, offset);
                    offset += 2;
                    return value;
                case TypeCode.Int32:
                    value = ReadInt32(data.Data, offset);
                    offset += 4;
                    return value;
                case TypeCode.UInt32:
                    value = (uint)ReadInt32(data.Data, offset);
                    offset += 4;
                    return value;
                case TypeCode.Int64:
                    value = ReadInt64(data.Data, offset);
                    offset += 8;
                    return value;
                case TypeCode.UInt64:
                    value = (ulong)ReadInt64(data.Data, offset);
                    offset += 8;
                    return value;
                case TypeCode.Object when type.IsValueType:
                    return PtrToStructure(data, type, ref offset);
                default:
                    throw new CustomMarshalerException($"CustomMarshaler cannot read a field of type {type.Name}.");
            }
        }
    }
}
