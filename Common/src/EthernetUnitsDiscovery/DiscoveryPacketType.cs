namespace Common.EthernetUnitsDiscovery
{
    /// <summary>
    /// What a <see cref="DiscoveryPacket"/> is: a search sent out, or a unit's answer to it.
    /// </summary>
    public enum DiscoveryPacketType : int
    {
        Request = 0,
        Response = 1
    }
}
