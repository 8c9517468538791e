namespace Communication;

using System;
using System.Diagnostics;

[DebuggerDisplay("Name = {CommandName}, IsException = {IsException}, DataValues = {DataValues.Length}")]
public sealed class DataPacket
{
    private readonly string __CommandName;
    private readonly byte __ControllerIndex;
    private readonly byte __ChannelIndex;
    private readonly byte __DeviceIndex;
    private readonly DataValue[] __DataValues;
    private readonly bool __IsException;

    public DataPacket(string commandName, byte controllerIndex, byte channelIndex, byte deviceIndex, bool isException, DataValue[] dataValues)
    {
        if (string.IsNullOrEmpty(commandName))
            throw new ArgumentException(null, nameof(commandName));

        __CommandName = commandName;
        __ControllerIndex = controllerIndex;
        __ChannelIndex = channelIndex;
        __DeviceIndex = deviceIndex;
        __IsException = isException;
        __DataValues = dataValues ?? throw new ArgumentNullException(nameof(dataValues));
    }

    public byte ControllerIndex
    {
        get { return __ControllerIndex; }
    }

    public byte ChannelIndex
    {
        get { return __ChannelIndex; }
    }

    public byte DeviceIndex
    {
        get { return __DeviceIndex; }
    }

    public String CommandName
    {
        get { return __CommandName; }
    }

    public DataValue[] DataValues
    {
        get { return __DataValues; }
    }

    public bool IsException
    {
        get { return __IsException; }
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        var other = (DataPacket)obj;
        if (__CommandName == null ? other.__CommandName != null : !__CommandName.Equals(other.__CommandName))
            return false;

        var length = __DataValues.Length;
        if (length != other.__DataValues.Length)
            return false;

        for (var i = 0; i < length; i++)
        {
            var left = __DataValues[i];
            var right = other.__DataValues[i];
            if (!left.Equals(right))
                return false;
        }

        if (__IsException != other.__IsException) return false;
        return true;
    }
}
