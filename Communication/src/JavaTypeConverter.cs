namespace Communication;

using System;

public static class JavaTypeConverter
{
    public static UInt32 ToUInt(Object value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        return (uint)Convert.ToInt64(value);
    }

    public static UInt16 ToUShort(Object value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        return (ushort)Convert.ToInt32(value);
    }

    public static Byte ToByte(Object value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        return (byte)Convert.ToInt16(value);
    }

    public static Byte[] ToBytes(Byte[] value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        for (int i = 0; i < value.Length; i++)
            value[i] = ToByte(value[i]);
        return value;
    }
}
