// Stand-in for the NVMe part of the ATA device library, which is not in the tree: the status a
// unit reports for an NVMe drive. Only the members GUILib reads.
namespace ATADevices.Nvme
{
    public class NvmeStatus
    {
        public NvmeStatus(bool phy, bool rdy, bool cfs, byte aps, byte temperature)
        {
            PHY = phy;
            RDY = rdy;
            CFS = cfs;
            APS = aps;
            Temperature = temperature;
        }

        /// <summary>PCIe link is up.</summary>
        public bool PHY { get; }

        /// <summary>Controller ready (CSTS.RDY).</summary>
        public bool RDY { get; }

        /// <summary>Controller fatal status (CSTS.CFS).</summary>
        public bool CFS { get; }

        /// <summary>Active power state.</summary>
        public byte APS { get; }

        /// <summary>Composite temperature in °C.</summary>
        public byte Temperature { get; }
    }
}
