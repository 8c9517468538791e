/*
 * Fixed binary layout for a discovery message, packed with no padding: two 4-byte integers, then
 * 4-byte IP, 6-byte MAC and 12-byte host name arrays, 30 bytes.
 */
using System.Runtime.InteropServices;

namespace Common.EthernetUnitsDiscovery
{
	[StructLayout( LayoutKind.Sequential, Pack=1 )]
	public struct DiscoveryPacket
	{
		[MarshalAs( UnmanagedType.I4 )]
		public int Signature;

		[MarshalAs( UnmanagedType.I4 )]
		public DiscoveryPacketType DiscoveryType;

		[MarshalAs( UnmanagedType.ByValArray, SizeConst=4 )]
		public byte[] IpAddress;

		[MarshalAs( UnmanagedType.ByValArray, SizeConst=6 )]
		public byte[] MAC;

		[MarshalAs( UnmanagedType.ByValArray, SizeConst=12 )]
		public byte[] HostName;
	}
}
