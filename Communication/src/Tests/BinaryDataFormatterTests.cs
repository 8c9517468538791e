using System;
using Communication;
using Communication.Tcp;
using NUnit.Framework;

namespace Communication.Tests
{
    [TestFixture]
    public class BinaryDataFormatterTests
    {
        [Test]
        public void Serialize_ThenDeserialize_GivesEveryTypeBack()
        {
            var nested = new[] { new DataValue(typeof(string), "Inner", "text") };
            var packet = new DataPacket(Commands.SCRIPT_START, 1, 2, 3, true, new[]
            {
                new DataValue(typeof(object), "Object", nested, 7),
                new DataValue(typeof(string), "String", "ü/255.0.0.0"),
                new DataValue(typeof(string), "Null", null),
                new DataValue(typeof(char), "Char", 'x'),
                new DataValue(typeof(int), "Int32", -5),
                new DataValue(typeof(byte), "Byte", (byte)200),
                new DataValue(typeof(sbyte), "SByte", (sbyte)-100),
                new DataValue(typeof(short), "Int16", (short)-300),
                new DataValue(typeof(ushort), "UInt16", (ushort)60000),
                new DataValue(typeof(uint), "UInt32", 4000000000u),
                new DataValue(typeof(long), "Int64", -1L << 40),
                new DataValue(typeof(ulong), "UInt64", ulong.MaxValue),
                new DataValue(typeof(bool), "Boolean", true),
                new DataValue(typeof(DateTime), "DateTime", new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc)),
                new DataValue(typeof(decimal), "Decimal", -12.345m),
                new DataValue(typeof(double), "Double", Math.PI),
                new DataValue(typeof(Guid), "Guid", Guid.NewGuid()),
                new DataValue(typeof(float), "Single", 1.5f),
                new DataValue(typeof(TimeSpan), "TimeSpan", TimeSpan.FromMinutes(3)),
                new DataValue(typeof(DayOfWeek), "Enum", DayOfWeek.Friday),
                new DataValue(typeof(byte[]), "Bytes", new byte[] { 1, 2, 255 }),
                new DataValue(typeof(string[]), "Strings", new[] { "a", "b" }),
            });
            var formatter = new BinaryDataFormatter();

            DataPacket back = formatter.Deserialize(formatter.Serialize(packet));

            Assert.AreEqual(packet.CommandName, back.CommandName);
            Assert.AreEqual(new byte[] { 1, 2, 3 }, new[] { back.ControllerIndex, back.ChannelIndex, back.DeviceIndex });
            Assert.IsTrue(back.IsException);
            for (int i = 0; i < packet.DataValues.Length; i++)
            {
                DataValue sent = packet.DataValues[i];
                DataValue got = back.DataValues[i];
                // DataValue.Equals compares other arrays than nested values by reference.
                if (sent.Value is Array array && !(array is DataValue[]))
                {
                    Assert.AreEqual(sent.Type, got.Type);
                    CollectionAssert.AreEqual(array, (Array)got.Value);
                }
                else Assert.AreEqual(sent, got, sent.Name);
            }
        }

        [Test]
        public void Deserialize_TruncatedPacket_RaisesCommunicationException()
        {
            var formatter = new BinaryDataFormatter();
            byte[] data = formatter.Serialize(new DataPacket(Commands.GET_SERVER_VERSION, 0, 0, 0, false, new[] { new DataValue(typeof(string), "Version", "4.6.0") }));

            Assert.Throws<CommunicationException>(() => formatter.Deserialize(data, data.Length - 2));
        }
    }
}
