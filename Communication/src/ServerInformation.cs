/*
 * Holds a server's network settings as plain settable values. Only FirstIp derives anything. The
 * parameterless constructor fills empty strings, static addressing and an MTU of 1500.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Communication
{
	public class ServerInformation
	{
		public string IpAddress
		{
			get;
			set;
		}
		
		public string HostName
		{
			get;
			set;
		}

		public string IpMask
		{
			get;
			set;
		}

		public string MAC
		{
			get;
			set;
		}

		public bool IsStatic
		{
			get;
			set;
		}

		public int MTU
		{
			get;
			set;
		}

		public string FirstIp
		{
			get
			{
				// Splits on '\n' and keeps the first part, so "a\nb" yields "a"; a value without a
				// newline is returned whole, and an empty IpAddress yields an empty string.
				return IpAddress.Split('\n')[0];
			}
		}
		
		public ServerInformation(string ipAddress, string ipMask, string hostName, string mac, bool isStatic = true, int mtu = 1500)
		{
			IpAddress = ipAddress;
			IpMask = ipMask;
			HostName = hostName;
			IsStatic = isStatic;
			MAC = mac;
			MTU = mtu;
		}

		public ServerInformation() : this("", "", "", "", true, 1500) { }
	}
}
