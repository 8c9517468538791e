namespace Communication;

/// <summary>
/// Contains constants used by Communication library.
/// </summary>
public static class CommunicationConstants
{
	/// <summary>
	/// Base port number to which a pool connection index is added to identify its port number.
	/// </summary>
	public const ushort SOCKET_POOL_BASE_PORT_NUMBER = 4440;

	/// <summary>
	/// Number of port used to send and receive large data from both sides (client, server).
	/// </summary>
	public const ushort DEFAULT_LARGE_PORT = 4555;

	/// <summary>
	/// How many large ports should be used for listening at DSF.
	/// </summary>
	public const ushort LARGE_PORT_COUNT_DSF = 1;
	
	/// <summary>
	/// How many large ports should be used for listening at DS2.
	/// </summary>
	public const ushort LARGE_PORT_COUNT_DS2 = 3;

	/// <summary>
	/// Number of port used to send notifications.
	/// </summary>
	public const ushort DEFAULT_NOTIFY_PORT = 4777;

	/// <summary>
	/// Number of port used to communicate GPIO with device (client).
	/// </summary>
	public const ushort DEFAULT_GPIO_PORT = 4333;

	/// <summary>
	/// Number of port used to obtain information about client and drives which he is using.
	/// </summary>
	public const ushort DEFAULT_INFORMATION_PORT = 4888;

	/// <summary>
	/// Number of port used to ping client.
	/// </summary>
	public const ushort DEFAULT_PING_PORT = 4999;

	/// <summary>
	/// The default port number for the ethernet server client.
	/// </summary>
	public const ushort DEFAULT_SERVER_CLIENT_PORT = 4650;
	
	/// <summary>
	/// Default port for ISCSI large-data communication.
	/// </summary>
	public const ushort ISCSI_LARGE_DATA_PORT = 5555;

	/// <summary>
	/// Number of sockets used for ISCSI large-data communication.
	/// </summary>
	public const int ISCSI_LARGE_SOCKET_COUNT = 3;
	
	/// <summary>
	/// Buffer size for data transfer of whole block.
	/// </summary>
	public const int DATA_TRANSFER_BUFFER_SIZE = 2098152;

	/// <summary>
	/// Maximum number of milliseconds for ethernet socket to wait to receive data to prevent blocking.
	/// </summary>
	public const int SERVER_RECEIVE_TIMEOUT = 60000;

	/// <summary>
	/// Maximum number of milliseconds for ethernet socket to wait to send data to prevent blocking.
	/// </summary>
	public const int SERVER_SEND_TIMEOUT = 60000;

	/// <summary>
	/// Tags for the type of each data field. Each is a one-byte value both sides must agree on, so
	/// renumbering one makes the other side read fields as the wrong type. A zero byte matches the
	/// object tag.
	/// </summary>
	internal const byte DATAFIELD_TYPE_OBJECT = 0;
	internal const byte DATAFIELD_TYPE_ARRAY = 1;
	internal const byte DATAFIELD_TYPE_STRING = 2;
	internal const byte DATAFIELD_TYPE_CHAR = 3;
	internal const byte DATAFIELD_TYPE_INT32 = 4;
	internal const byte DATAFIELD_TYPE_BYTE = 5;
	internal const byte DATAFIELD_TYPE_SBYTE = 6;
	internal const byte DATAFIELD_TYPE_INT16 = 7;
	internal const byte DATAFIELD_TYPE_UINT16 = 8;
	internal const byte DATAFIELD_TYPE_UINT32 = 9;
	internal const byte DATAFIELD_TYPE_INT64 = 10;
	internal const byte DATAFIELD_TYPE_UINT64 = 11;
	/// <summary>
	/// The numbering jumps from 11 to 13; no tag here holds 12.
	/// </summary>
	internal const byte DATAFIELD_TYPE_BOOLEAN = 13;
	internal const byte DATAFIELD_TYPE_DATETIME = 14;
	internal const byte DATAFIELD_TYPE_DECIMAL = 15;
	internal const byte DATAFIELD_TYPE_DOUBLE = 16;
	internal const byte DATAFIELD_TYPE_GUID = 17;
	internal const byte DATAFIELD_TYPE_SINGLE = 18;
	internal const byte DATAFIELD_TYPE_TIMESPAN = 19;
	internal const byte DATAFIELD_TYPE_ENUM = 20;

	/// <summary>
	/// Block size in bytes; for example, 5000 bytes at this size fill two whole blocks and 904
	/// bytes of a third.
	/// </summary>
	public const int JUST_SEND_BYTES_BLOCK_SIZE = 2048;

	/// <summary>
	/// Matches sizeof(int), which C# fixes at 4 bytes; changing this constant does not change the
	/// size of an Int32.
	/// </summary>
	public const int INT32_BYTESIZE = 4;
}
