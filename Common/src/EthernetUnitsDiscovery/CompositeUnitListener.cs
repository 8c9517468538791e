namespace Common.EthernetUnitsDiscovery
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;

    public class CompositeUnitListener : IEthernetSearcher
    {
        private List<IEthernetSearcher> __Searchers = new List<IEthernetSearcher>();

        /// <summary>
        /// Default constructor
        /// </summary>
        public CompositeUnitListener () { }

        /// <summary>
        /// Overloaded constructor 
        /// </summary>
        /// <param name="searchers">List of searcher. It will connect searchers using event</param>
        public CompositeUnitListener (List<IEthernetSearcher> searchers)
        {
            // The passed list is kept by reference, not copied, so later changes to it by the
            // caller also change which searchers are started and stopped.
            __Searchers = searchers;

            // Connect eveerything
            __Searchers.ForEach(searhcer =>
            {
                // Subscribing here makes this composite re-raise every child's reports as its own
                // events, so callers subscribe once.
                searhcer.UnitFound += this.UnitFoundHandler;
                searhcer.PortInUse += this.PortInUseHandler;
            });
        }

        /// <summary>
        /// Initiate all searchers
        /// </summary>
        public void Start()
        {

            //Start everything 
            __Searchers.ForEach(searcher =>
            {
                // Searchers already running are skipped, so calling Start twice never restarts a
                // child.
                if (!searcher.IsRunning)
                {
                    searcher.Start();
                }
            });
        }

        /// <summary>
        /// Stop all searchers
        /// </summary>
        public void Stop()
        {
            // Close eveything   
            __Searchers.ForEach(searcher =>
            {
                // Only running searchers get Stop, so a partly started set can still be stopped.
                if (searcher.IsRunning)
                {
                    searcher.Stop();
                }
            });

        }

        /// <summary>
        /// Method to add a searcher
        /// </summary>
        /// <param name="searcher">New searcher to add</param>
        public void Add(IEthernetSearcher searcher)
        {
            __Searchers.Add(searcher);
            // Added searchers are wired the same way as those given to the constructor. Adding the
            // same searcher twice subscribes it twice and doubles its reports.
            searcher.UnitFound += this.UnitFoundHandler;
            searcher.PortInUse += this.PortInUseHandler;
        }

        /// <summary>
        /// Indicate that one of the searchers is running
        /// </summary>
        public bool IsRunning
        {
            get
            {
                // Returns true if at least one child is running; an empty composite reports false.
                return __Searchers.Any(searcher => searcher.IsRunning);
            }
        }

        #region Events

        /// <summary>
        /// Event to subscribe if someone is intersted what will happened if unit will be
        /// found
        /// </summary>
        public event UnitFoundDelegate UnitFound;

        /// <summary>
        /// Event to subscribe if someone is interested if port is already in use
        /// </summary>
        public event PortInUseDelegate PortInUse;


        /// <summary>
        /// Default delegate handler to subscribe
        /// </summary>
        /// <param name="unit">Found Unit</param>
        private void UnitFoundHandler (FoundEthernetUnit unit)
        {

            // Just rais the event 
            UnitFound?.Invoke(unit);

        }

        /// <summary>
        /// Method to handle PortInUsed event 
        /// </summary>
        /// <param name="protocol">Protocol that lead to issue</param>
        /// <param name="portNumber">Port Number</param>
        private bool PortInUseHandler(ProtocolType protocol, int portNumber)
        {
            // just rais the event
            return PortInUse != null ? PortInUse(protocol, portNumber) : false;
        }


        #endregion

    }
}
