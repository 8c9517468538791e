using System.Net.Sockets;

namespace Common.EthernetUnitsDiscovery
{
    public delegate void UnitFoundDelegate(FoundEthernetUnit unit);

    /// <summary>
    /// Asks whether to go on when <paramref name="portNumber"/> is taken; true goes on.
    /// </summary>
    public delegate bool PortInUseDelegate(ProtocolType protocol, int portNumber);

    /// <summary>
    /// Something that finds units on the network and reports each one found.
    /// </summary>
    public interface IEthernetSearcher
    {
        bool IsRunning { get; }

        void Start();

        void Stop();

        event UnitFoundDelegate UnitFound;

        event PortInUseDelegate PortInUse;
    }
}
