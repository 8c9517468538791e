/*
 * Runs a background loop that, every 200 ms, tries to connect each gateway in a unit-to-gateway
 * map that is not yet connected. Units whose connect attempt throws are removed from the map. The
 * map and its lock are shared with the owner, which adds entries as units are discovered. Keys are
 * copied under the lock so connecting happens outside it, and removals are made under the lock
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Common;
using Common.ErrorsManagement;
using Common.EthernetUnitsDiscovery;


namespace Communication.Tcp
	{

	[ManageableJobStopable()]
	internal class ConnectionThread
		:ManagableThreadJob
		{
		private Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> __UnitToGatewayMap;
		private readonly Object __UnitToGatewayMapLock;


		internal ConnectionThread(
			Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> unitToGatewayMap,
			Object lockObject
			)
			:base(false)
			{
			if(unitToGatewayMap == null) { throw new ArgumentNullException("unitToGatewayMap"); }

			this.__UnitToGatewayMap = unitToGatewayMap;
			this.__UnitToGatewayMapLock = lockObject;
			}

		protected override void JobProc(Object Context)
			{
			// Collects units whose connect attempt failed during one pass; it is emptied after
			// they are removed.
			var disconnectFoundEthernetUnits = new List<FoundEthernetUnit>();
			var tempList = new List<FoundEthernetUnit>();
			OneUnitTcpPacketGateway unitTcpPacketGateway;

			while(CompleteonStatus != JobCompleteonStatus.Stop)
				{
				try
					{
					// Connecting works on this copy, so the owner can add units during a pass
					// without breaking the enumeration.
					lock(this.__UnitToGatewayMapLock)
						{
						tempList.Clear();
						foreach(FoundEthernetUnit foundEthernetUnit in this.__UnitToGatewayMap.Keys)
							{
							tempList.Add(foundEthernetUnit);
							}
						}

					foreach(FoundEthernetUnit foundEthernetUnit in tempList)
						{
						try
							{
							unitTcpPacketGateway = this.__UnitToGatewayMap[foundEthernetUnit];
							if(unitTcpPacketGateway != null && unitTcpPacketGateway.IsConnected == false)
								{
								unitTcpPacketGateway.ConnectToServer();
								}
							}
						catch(TcpCommunicationException)
							{
							// A failed unit is dropped; the owner's discovery handler re-adds it
							// only when the unit is announced again.
							disconnectFoundEthernetUnits.Add(foundEthernetUnit);
							}
						catch(Exception)
							{
							disconnectFoundEthernetUnits.Add(foundEthernetUnit);
							}
						}

					lock(this.__UnitToGatewayMapLock)
						{
						foreach(FoundEthernetUnit foundEthernetUnit in disconnectFoundEthernetUnits)
							{
							this.__UnitToGatewayMap.Remove(foundEthernetUnit);
							}
						}
					disconnectFoundEthernetUnits.Clear();
					}
				catch(Exception)
					{
					}

				// Connected gateways are skipped, so each pass only retries the ones that are
				// down.
				Thread.Sleep(200);
				}
			}

		internal void Start()
			{
			this.Start(null);
			}

		public override void Stop()
			{
			__TargetThread.Abort();
			// The base stop runs only once the job has left the New state.
			if(State != ManageableThreadJobState.New)
				{
				base.Stop();
				}
			}


		}//end of class ConnectionThread

	}//end of namespace Communication.Tcp
