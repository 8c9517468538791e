/*
 * Extension helpers that read IPv4 and hardware address details from a network interface, each
 * returning false, an empty string or null when the interface is null.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Logger;

namespace Common
{
    public static class NetworkInterfaceExtensions
    {
        public static Boolean HasStaticIp(this NetworkInterface ni)
        {
            try
            {
                // Comparing with false makes a null chain count as not static, and a lookup that
                // throws is logged and also reported as false.
                return ni?.GetIPProperties().GetIPv4Properties().IsDhcpEnabled == false;

            }
            catch (Exception e)
            {
                FileLogger.Write(e);
                return false;
            }
        }
        public static string GetMACAddress(this NetworkInterface ni)
        {
            // PhysicalAddress.ToString gives the hex digits with no separators.
            return ni?.GetPhysicalAddress().ToString() ?? "";
        }
        public static IPAddress? GetIPAddress(this NetworkInterface ni)
        {
            // Takes the first IPv4 unicast address, so an interface with only IPv6 addresses gives
            // null.
            return ni?.GetIPProperties().UnicastAddresses.FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
        }
        public static IPAddress? GetIPMask(this NetworkInterface ni)
        {
            // Uses the same first-IPv4 choice as GetIPAddress so the mask matches that address.
            return ni?.GetIPProperties().UnicastAddresses.FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask;
        }
    }
}
