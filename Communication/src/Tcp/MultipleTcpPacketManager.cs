/*
 * Keeps one gateway per unit found by multicast discovery. The listener's UnitFound handler adds a
 * gateway to a dictionary and raises UnitFound. ConnectionThread shares that dictionary and lock,
 * connects the gateways in the background and drops the failing ones. Send serializes a
 * DataPacket, sends it through the unit's gateway and deserializes the reply, while
 * SendQuickCommand sends raw bytes. Listen starts discovery and connecting; Stop and Reconnect
 * tear them down.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Common;
using Common.ErrorsManagement;
using Common.EthernetUnitsDiscovery;

namespace Communication.Tcp
	{
	internal class MultipleTcpPacketManager
		{
		private const string COSSACK_UNIT_GROUP_ADDRESS = "224.2.0.5";
		private const int COSSACK_UNIT_GROUP_PORT = 18300;
		private const int COSSACK_UNIT_RESPONSE_PORT = 18301;

		private readonly MulticastListener __MulticastListener;
		private readonly Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> __UnitToGatewayMap;
		private readonly ConnectionThread __ConnectionThread;
		private readonly Object __UnitToGatewayMapLock;

		public event UnitFoundDelegate UnitFound;
		public event PortInUseDelegate PortInUse;

		internal MultipleTcpPacketManager()
			{
			// The lock is created first because the same lock and dictionary instance must be
			// handed to ConnectionThread.
			this.__UnitToGatewayMapLock = new Object();
			this.__MulticastListener = new MulticastListener(COSSACK_UNIT_GROUP_ADDRESS, COSSACK_UNIT_GROUP_PORT, COSSACK_UNIT_RESPONSE_PORT);
			this.__MulticastListener.UnitFound += this.MulticastListener_UnitFound;
			this.__MulticastListener.PortInUse += this.MulticastListener_PortInUse;
			this.__UnitToGatewayMap = new Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway>();
			this.__ConnectionThread = new ConnectionThread(this.__UnitToGatewayMap, this.__UnitToGatewayMapLock);
			}

		/// <summary>
		/// Exposes the live dictionary, which is read here without taking the lock.
		/// </summary>
		internal Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> UnitToGatewayMap { get { return this.__UnitToGatewayMap; } }

		internal void Listen()
			{
			this.__MulticastListener.ServeForever();
			this.__ConnectionThread.Start();
			}

		internal void Stop()
			{
			this.__MulticastListener.Stop();
			// The connection thread is stopped before the gateways, so it does not connect them
			// again while they are being stopped.
			this.__ConnectionThread.Stop();
			lock(this.__UnitToGatewayMapLock)
				{
				foreach(OneUnitTcpPacketGateway tcpPacketGateway in this.__UnitToGatewayMap.Values)
					{
					if(tcpPacketGateway.IsConnected)
						{
						tcpPacketGateway.Stop();
						}
					}
				}
			}

		internal void Reconnect()
			{
			lock(this.__UnitToGatewayMapLock)
				{
				foreach(OneUnitTcpPacketGateway tcpPacketGateway in this.__UnitToGatewayMap.Values)
					{
					if(tcpPacketGateway.IsConnected)
						{
						tcpPacketGateway.Disconnect();
						}
					}
				// After clearing, a unit comes back only when its next multicast announcement
				// re-adds it; the connection thread then connects it.
				this.__UnitToGatewayMap.Clear();
				}
			}

		internal DataPacket Send(FoundEthernetUnit unit, DataPacket dataPacket)
			{
			if(unit == null) { throw new ArgumentNullException("unit"); }
			if(dataPacket == null) { throw new ArgumentNullException("dataPacket"); }

			// An unknown unit throws, while a known unit with a null or disconnected gateway
			// yields null.
			if(this.UnitToGatewayMap.ContainsKey(unit) == false)
				{
				throw new MissingUnitException();
				}
			OneUnitTcpPacketGateway tcpPacketGateway = this.UnitToGatewayMap[unit];
			DataPacket retVal = null;
			if(tcpPacketGateway != null && tcpPacketGateway.IsConnected)
				{
				BinaryDataFormatter binaryDataFormatter = new BinaryDataFormatter();
				byte[] data;
				data = binaryDataFormatter.Serialize(dataPacket);
				// The gateway takes an array of byte arrays; the reply bytes it returns are
				// deserialized into the result packet.
				retVal = binaryDataFormatter.Deserialize(tcpPacketGateway.Send(new[] { data }));
				}
			return retVal;
			}
		internal byte[] SendQuickCommand(FoundEthernetUnit unit, byte[] byteData)
			{
			if(unit == null) { throw new ArgumentNullException("unit"); }
			if(byteData == null) { throw new ArgumentNullException("byteData"); }

			// Without a ContainsKey check, an unknown unit makes the dictionary indexer throw
			// KeyNotFoundException.
			OneUnitTcpPacketGateway tcpPacketGateway = this.UnitToGatewayMap[unit];
			if(tcpPacketGateway != null && tcpPacketGateway.IsConnected)
				{
				return tcpPacketGateway.Send(new[] { byteData });
				}
			return null;
			}

		internal static byte Ping(byte b)
			{
			byte[] xData = new byte[] { b };
			// Returns its argument unchanged, so Ping(7) gives 7.
			return xData[0];
			}
		internal void UpdateIPFilter(String newIPFilter)
			{
			if(newIPFilter == null) { throw new ArgumentNullException("newIPFilter"); }
			this.__MulticastListener.IPFilter = newIPFilter;
			}

		private void MulticastListener_UnitFound(FoundEthernetUnit unit)
			{
			// Only a new unit gets a gateway and raises UnitFound; repeated announcements of the
			// same unit do nothing.
			if(this.__UnitToGatewayMap.ContainsKey(unit) == false)
				{
				OneUnitTcpPacketGateway unitTcpPacketGateway = new OneUnitTcpPacketGateway(unit.IpAddress, 4774);
				lock(this.__UnitToGatewayMapLock)
					{
					this.__UnitToGatewayMap.Add(unit, unitTcpPacketGateway);
					}
				if(UnitFound != null)
					{
					UnitFound(unit);
					}
				}
			}

		private bool MulticastListener_PortInUse(ProtocolType protocol, int portNumber)
			{
			// Gives false when nobody subscribes, otherwise the subscriber's answer.
			return (PortInUse != null && PortInUse(protocol, portNumber));
			}


		}//end of class MultipleTcpPacketManager
	}//end of namespace Communication.Tcp
