using System.Net;

namespace Common.EthernetUnitsDiscovery
{
    /// <summary>
    /// A unit found on the network; two are the same unit when their addresses are equal.
    /// </summary>
    public sealed class FoundEthernetUnit
    {
        public FoundEthernetUnit(IPAddress ipAddress)
        {
            IpAddress = ipAddress;
        }

        public IPAddress IpAddress { get; }

        public override bool Equals(object obj) => obj is FoundEthernetUnit other && Equals(IpAddress, other.IpAddress);

        public override int GetHashCode() => IpAddress?.GetHashCode() ?? 0;
    }
}
