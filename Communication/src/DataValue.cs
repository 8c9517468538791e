namespace Communication;

using System;
using System.Diagnostics;

[DebuggerDisplay("Type = {Type.Name}, Name = {Name}, ReferenceId = {ReferenceId}, Value = {Value.ToString()}")]
public sealed class DataValue
{
    private readonly String __Name;
    private readonly UInt32 __ReferenceId;
    private readonly Type __Type;
    private readonly Object __Value;

    public DataValue(Type type, String name, Object value)
    {
        __Type = type ?? throw new ArgumentNullException(nameof(type));
        __Name = name ?? throw new ArgumentNullException(nameof(name));
        __Value = value;
    }

    public DataValue(Type type, String name, Object value, UInt32 referenceId)
        : this(type, name, value)
    {
        if (type == typeof(ValueType) && referenceId > 0)
            throw new ArgumentException(null, nameof(type));
        __ReferenceId = referenceId;
    }

    public Type Type
    {
        get { return __Type; }
    }

    public String Name
    {
        get { return __Name; }
    }

    public Object Value
    {
        get { return __Value; }
    }

    public UInt32 ReferenceId
    {
        get { return __ReferenceId; }
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        var other = (DataValue)obj;
        if (__Type != other.__Type)
        {
            if (__Type == null || !__Type.Equals(other.__Type))
                return false;
        }

        if (__Name == null ? other.__Name != null : !__Name.Equals(other.__Name))
            return false;

        var thisValueArray = __Value as DataValue[];
        var otherValueArray = other.__Value as DataValue[];
        if (thisValueArray != null && otherValueArray != null)
        {
            var length = thisValueArray.Length;
            if (length != otherValueArray.Length)
                return false;
            for (int i = 0; i < length; i++)
            {
                if (!thisValueArray[i].Equals(otherValueArray[i]))
                    return false;
            }
        }
        else
        {
            if (__Value != other.__Value)
            {
                if (__Value == null || !__Value.Equals(other.__Value))
                    return false;
            }
        }

        if (__ReferenceId != other.__ReferenceId) return false;
        return true;
    }
}
