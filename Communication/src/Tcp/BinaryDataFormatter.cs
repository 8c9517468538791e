using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Communication.Tcp
{
	/// <summary>
	/// Turns a DataPacket into the bytes of one TCP packet and back. Numbers are big-endian, as the
	/// unit's side is Java. A packet is: CommandName, ControllerIndex, ChannelIndex, DeviceIndex,
	/// IsException (one byte), the value count (Int32) and the values. A value is: its type tag
	/// from CommunicationConstants, Name, ReferenceId (UInt32) and the value itself. A string is
	/// its UTF-8 length (Int32) and bytes; an array is its element tag, count and elements; an
	/// object is its count and nested values. A length or count of -1 stands for null.
	/// </summary>
	public sealed class BinaryDataFormatter
	{
		private static readonly Dictionary<Type, byte> __Tags = new Dictionary<Type, byte>
		{
			{ typeof(object), CommunicationConstants.DATAFIELD_TYPE_OBJECT },
			{ typeof(string), CommunicationConstants.DATAFIELD_TYPE_STRING },
			{ typeof(char), CommunicationConstants.DATAFIELD_TYPE_CHAR },
			{ typeof(int), CommunicationConstants.DATAFIELD_TYPE_INT32 },
			{ typeof(byte), CommunicationConstants.DATAFIELD_TYPE_BYTE },
			{ typeof(sbyte), CommunicationConstants.DATAFIELD_TYPE_SBYTE },
			{ typeof(short), CommunicationConstants.DATAFIELD_TYPE_INT16 },
			{ typeof(ushort), CommunicationConstants.DATAFIELD_TYPE_UINT16 },
			{ typeof(uint), CommunicationConstants.DATAFIELD_TYPE_UINT32 },
			{ typeof(long), CommunicationConstants.DATAFIELD_TYPE_INT64 },
			{ typeof(ulong), CommunicationConstants.DATAFIELD_TYPE_UINT64 },
			{ typeof(bool), CommunicationConstants.DATAFIELD_TYPE_BOOLEAN },
			{ typeof(DateTime), CommunicationConstants.DATAFIELD_TYPE_DATETIME },
			{ typeof(decimal), CommunicationConstants.DATAFIELD_TYPE_DECIMAL },
			{ typeof(double), CommunicationConstants.DATAFIELD_TYPE_DOUBLE },
			{ typeof(Guid), CommunicationConstants.DATAFIELD_TYPE_GUID },
			{ typeof(float), CommunicationConstants.DATAFIELD_TYPE_SINGLE },
			{ typeof(TimeSpan), CommunicationConstants.DATAFIELD_TYPE_TIMESPAN },
		};

		private static readonly Dictionary<byte, Type> __Types = new Dictionary<byte, Type>();

		static BinaryDataFormatter()
		{
			foreach (var pair in __Tags) __Types.Add(pair.Value, pair.Key);
		}

		public byte[] Serialize(DataPacket packet)
		{
			using (var stream = new MemoryStream())
			{
				WriteString(stream, packet.CommandName);
				stream.WriteByte(packet.ControllerIndex);
				stream.WriteByte(packet.ChannelIndex);
				stream.WriteByte(packet.DeviceIndex);
				stream.WriteByte((byte)(packet.IsException ? 1 : 0));
				WriteValues(stream, packet.DataValues);
				return stream.ToArray();
			}
		}

		public DataPacket Deserialize(byte[] data)
		{
			return Deserialize(data, data.Length);
		}

		/// <summary>
		/// Reads the packet from the first length bytes of data, which may be a longer reused
		/// buffer.
		/// </summary>
		public DataPacket Deserialize(byte[] data, int length)
		{
			try
			{
				using (var stream = new MemoryStream(data, 0, length, false))
				{
					string commandName = ReadString(stream);
					byte controllerIndex = ReadBytes(stream, 1)[0];
					byte channelIndex = ReadBytes(stream, 1)[0];
					byte deviceIndex = ReadBytes(stream, 1)[0];
					bool isException = ReadBytes(stream, 1)[0] != 0;
					return new DataPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, ReadValues(stream));
				}
			}
			catch (Exception e) when (e is EndOfStreamException || e is ArgumentException || e is InvalidCastException)
			{
				throw new CommunicationException("Invalid data packet: " + e.Message, e);
			}
		}

		private static void WriteValues(Stream stream, DataValue[] values)
		{
			WriteNumber(stream, BitConverter.GetBytes(values.Length));
			foreach (var value in values)
			{
				Type type = value.Type;
				byte tag = TagOf(type);
				stream.WriteByte(tag);
				WriteString(stream, value.Name);
				WriteNumber(stream, BitConverter.GetBytes(value.ReferenceId));
				if (tag == CommunicationConstants.DATAFIELD_TYPE_ARRAY)
				{
					var array = (Array)value.Value;
					byte elementTag = TagOf(type.GetElementType());
					stream.WriteByte(elementTag);
					WriteNumber(stream, BitConverter.GetBytes(array == null ? -1 : array.Length));
					if (array == null) continue;
					if (elementTag == CommunicationConstants.DATAFIELD_TYPE_BYTE) stream.Write((byte[])array, 0, array.Length);
					else foreach (object element in array) WriteValue(stream, elementTag, type.GetElementType(), element);
				}
				else WriteValue(stream, tag, type, value.Value);
			}
		}

		private static void WriteValue(Stream stream, byte tag, Type type, object value)
		{
			switch (tag)
			{
				case CommunicationConstants.DATAFIELD_TYPE_OBJECT:
					if (value == null) WriteNumber(stream, BitConverter.GetBytes(-1));
					else WriteValues(stream, (DataValue[])value);
					break;
				case CommunicationConstants.DATAFIELD_TYPE_STRING: WriteString(stream, (string)value); break;
				case CommunicationConstants.DATAFIELD_TYPE_CHAR: WriteNumber(stream, BitConverter.GetBytes((char)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_INT32: WriteNumber(stream, BitConverter.GetBytes((int)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_BYTE: stream.WriteByte((byte)value); break;
				case CommunicationConstants.DATAFIELD_TYPE_SBYTE: stream.WriteByte(unchecked((byte)(sbyte)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_INT16: WriteNumber(stream, BitConverter.GetBytes((short)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_UINT16: WriteNumber(stream, BitConverter.GetBytes((ushort)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_UINT32: WriteNumber(stream, BitConverter.GetBytes((uint)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_INT64: WriteNumber(stream, BitConverter.GetBytes((long)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_UINT64: WriteNumber(stream, BitConverter.GetBytes((ulong)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_BOOLEAN: stream.WriteByte((byte)((bool)value ? 1 : 0)); break;
				case CommunicationConstants.DATAFIELD_TYPE_DATETIME: WriteNumber(stream, BitConverter.GetBytes(((DateTime)value).ToBinary())); break;
				case CommunicationConstants.DATAFIELD_TYPE_DECIMAL:
					foreach (int part in decimal.GetBits((decimal)value)) WriteNumber(stream, BitConverter.GetBytes(part));
					break;
				case CommunicationConstants.DATAFIELD_TYPE_DOUBLE: WriteNumber(stream, BitConverter.GetBytes((double)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_GUID: stream.Write(((Guid)value).ToByteArray(), 0, 16); break;
				case CommunicationConstants.DATAFIELD_TYPE_SINGLE: WriteNumber(stream, BitConverter.GetBytes((float)value)); break;
				case CommunicationConstants.DATAFIELD_TYPE_TIMESPAN: WriteNumber(stream, BitConverter.GetBytes(((TimeSpan)value).Ticks)); break;
				case CommunicationConstants.DATAFIELD_TYPE_ENUM:
					// The enum is named by its type so the other side can rebuild it.
					WriteString(stream, type.AssemblyQualifiedName);
					WriteNumber(stream, BitConverter.GetBytes(Convert.ToInt64(value)));
					break;
			}
		}

		private static DataValue[] ReadValues(Stream stream)
		{
			int count = ReadInt32(stream);
			if (count < 0) return null;
			var values = new DataValue[count];
			for (int i = 0; i < count; i++)
			{
				byte tag = ReadBytes(stream, 1)[0];
				string name = ReadString(stream);
				uint referenceId = BitConverter.ToUInt32(ReadNumber(stream, 4), 0);
				Type type;
				object value;
				if (tag == CommunicationConstants.DATAFIELD_TYPE_ARRAY)
				{
					byte elementTag = ReadBytes(stream, 1)[0];
					Type elementType = TypeOf(elementTag);
					type = elementType.MakeArrayType();
					int length = ReadInt32(stream);
					if (length < 0) value = null;
					else if (elementTag == CommunicationConstants.DATAFIELD_TYPE_BYTE) value = ReadBytes(stream, length);
					else
					{
						var array = Array.CreateInstance(elementType, length);
						for (int j = 0; j < length; j++) array.SetValue(ReadValue(stream, elementTag, ref elementType), j);
						value = array;
					}
				}
				else
				{
					type = tag == CommunicationConstants.DATAFIELD_TYPE_ENUM ? null : TypeOf(tag);
					value = ReadValue(stream, tag, ref type);
				}
				values[i] = new DataValue(type, name, value, referenceId);
			}
			return values;
		}

		private static object ReadValue(Stream stream, byte tag, ref Type type)
		{
			switch (tag)
			{
				case CommunicationConstants.DATAFIELD_TYPE_OBJECT: return ReadValues(stream);
				case CommunicationConstants.DATAFIELD_TYPE_STRING: return ReadString(stream);
				case CommunicationConstants.DATAFIELD_TYPE_CHAR: return BitConverter.ToChar(ReadNumber(stream, 2), 0);
				case CommunicationConstants.DATAFIELD_TYPE_INT32: return ReadInt32(stream);
				case CommunicationConstants.DATAFIELD_TYPE_BYTE: return ReadBytes(stream, 1)[0];
				case CommunicationConstants.DATAFIELD_TYPE_SBYTE: return unchecked((sbyte)ReadBytes(stream, 1)[0]);
				case CommunicationConstants.DATAFIELD_TYPE_INT16: return BitConverter.ToInt16(ReadNumber(stream, 2), 0);
				case CommunicationConstants.DATAFIELD_TYPE_UINT16: return BitConverter.ToUInt16(ReadNumber(stream, 2), 0);
				case CommunicationConstants.DATAFIELD_TYPE_UINT32: return BitConverter.ToUInt32(ReadNumber(stream, 4), 0);
				case CommunicationConstants.DATAFIELD_TYPE_INT64: return BitConverter.ToInt64(ReadNumber(stream, 8), 0);
				case CommunicationConstants.DATAFIELD_TYPE_UINT64: return BitConverter.ToUInt64(ReadNumber(stream, 8), 0);
				case CommunicationConstants.DATAFIELD_TYPE_BOOLEAN: return ReadBytes(stream, 1)[0] != 0;
				case CommunicationConstants.DATAFIELD_TYPE_DATETIME: return DateTime.FromBinary(BitConverter.ToInt64(ReadNumber(stream, 8), 0));
				case CommunicationConstants.DATAFIELD_TYPE_DECIMAL:
					return new decimal(new[] { ReadInt32(stream), ReadInt32(stream), ReadInt32(stream), ReadInt32(stream) });
				case CommunicationConstants.DATAFIELD_TYPE_DOUBLE: return BitConverter.ToDouble(ReadNumber(stream, 8), 0);
				case CommunicationConstants.DATAFIELD_TYPE_GUID: return new Guid(ReadBytes(stream, 16));
				case CommunicationConstants.DATAFIELD_TYPE_SINGLE: return BitConverter.ToSingle(ReadNumber(stream, 4), 0);
				case CommunicationConstants.DATAFIELD_TYPE_TIMESPAN: return TimeSpan.FromTicks(BitConverter.ToInt64(ReadNumber(stream, 8), 0));
				case CommunicationConstants.DATAFIELD_TYPE_ENUM:
					string typeName = ReadString(stream);
					type = Type.GetType(typeName) ?? throw new CommunicationException("Unknown enum type " + typeName);
					return Enum.ToObject(type, BitConverter.ToInt64(ReadNumber(stream, 8), 0));
				default:
					throw new CommunicationException("Unknown data field type " + tag);
			}
		}

		private static byte TagOf(Type type)
		{
			if (type.IsEnum) return CommunicationConstants.DATAFIELD_TYPE_ENUM;
			// Nested values are an object; they come back typed as object.
			if (type == typeof(DataValue[])) return CommunicationConstants.DATAFIELD_TYPE_OBJECT;
			if (type.IsArray) return CommunicationConstants.DATAFIELD_TYPE_ARRAY;
			byte tag;
			if (__Tags.TryGetValue(type, out tag)) return tag;
			throw new CommunicationException("Type " + type + " cannot be sent");
		}

		private static Type TypeOf(byte tag)
		{
			Type type;
			if (__Types.TryGetValue(tag, out type)) return type;
			throw new CommunicationException("Unknown data field type " + tag);
		}

		private static void WriteString(Stream stream, string text)
		{
			if (text == null)
			{
				WriteNumber(stream, BitConverter.GetBytes(-1));
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			WriteNumber(stream, BitConverter.GetBytes(bytes.Length));
			stream.Write(bytes, 0, bytes.Length);
		}

		private static string ReadString(Stream stream)
		{
			int length = ReadInt32(stream);
			return length < 0 ? null : Encoding.UTF8.GetString(ReadBytes(stream, length));
		}

		private static void WriteNumber(Stream stream, byte[] bytes)
		{
			if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
			stream.Write(bytes, 0, bytes.Length);
		}

		private static byte[] ReadNumber(Stream stream, int size)
		{
			byte[] bytes = ReadBytes(stream, size);
			if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
			return bytes;
		}

		private static int ReadInt32(Stream stream)
		{
			return BitConverter.ToInt32(ReadNumber(stream, 4), 0);
		}

		private static byte[] ReadBytes(Stream stream, int count)
		{
			var bytes = new byte[count];
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(bytes, read, count - read);
				if (n == 0) throw new EndOfStreamException();
				read += n;
			}
			return bytes;
		}
	}
}
