/*
 * Finds the host's usable network interfaces by dropping loopback adapters, adapters that are not
 * up, and adapters with blacklisted names. It caches that list the first time ActiveNetworks is
 * read. It also checks whether an address answers a ping within one second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Common
{
    public class NetworkHelper
    {
        public const byte HOSTNAME_LENGTH = 12;
        /// <summary>
        /// Matching is a case-sensitive substring test on the interface name, so any adapter whose
        /// name contains either entry is excluded.
        /// </summary>
        private static readonly string[] BLACK_LIST_NETWORK_NAMES = new[] { "VMware", "VirtualBox" };
        private static List<NetworkInterface>? __ActiveNetworks = null;
        public static List<NetworkInterface>? ActiveNetworks
        {
            get
            {
                // The list is filled on the first read only, so adapters that change state later
                // are not seen.
                __ActiveNetworks ??= GetHostNetworkInterfaces();
                return __ActiveNetworks;
            }
        }
        private static List<NetworkInterface> GetHostNetworkInterfaces()
        {
            List<NetworkInterface> hostInterfaces = new();
            GetFilteredNetworks().ForEach(nic =>
            {
                hostInterfaces.Add(nic);
            });
            return hostInterfaces;
        }
        private static List<NetworkInterface> GetFilteredNetworks()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(nic =>
            {
                bool isBlackListed = BLACK_LIST_NETWORK_NAMES.Any(name => nic.Name.Contains(name));
                bool isLoopBack = nic.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                // Any status other than Up, such as Unknown or Testing, excludes the interface.
                bool isNotReady = nic.OperationalStatus != OperationalStatus.Up;
                return !isBlackListed && !isLoopBack && !isNotReady;
            }).ToList();
        }
        public static bool IsIpPingable(IPAddress address)
        {
            if (address == null)
                throw new ArgumentNullException("address");
            try
            {
                Ping pingSender = new();
                // Waits at most 1000 ms; any reply status other than Success, such as TimedOut,
                // gives false.
                PingReply reply = pingSender.Send(address, 1000);
                return reply.Status == IPStatus.Success;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return true;
            }
        }
    }
}
