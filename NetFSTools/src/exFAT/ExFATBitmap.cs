using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.exFAT
{
    /// <summary>
    /// Gives byte-level read access to the exFAT allocation bitmap, which uses one bit per cluster.
    /// ReadData copies a byte range out of the bitmap clusters and loads a new cluster each time
    /// the range crosses a cluster boundary.
    /// </summary>
    public class ExFATBitmap : IFileSystemBitmap
    {
        private IClusterSpace __BitmapSpace;
        private UInt32        __TotalClusters;
        
        public ExFATBitmap(IClusterSpace bitmapSpace, UInt32 totalClusters)
        {
            __BitmapSpace = bitmapSpace ?? throw new ArgumentNullException();
            __TotalClusters = totalClusters;
        }
        
        public void ReadData(UInt64 startPos, UInt32 byteCount, Segment destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));
            if (byteCount > destination.Size)
                throw new ArgumentException("strartPos + size should be <= destination size");
            
            Segment buffer = new Segment(__BitmapSpace.ClusterSize);
            
            // Starts with the bitmap cluster that contains startPos. Only byteCount is checked
            // against the destination size.
            UInt64 bitmapCluster = startPos / __BitmapSpace.ClusterSize;
            __BitmapSpace.ReadClusters(bitmapCluster, 1, buffer);
            
            for (uint i = 0; i < byteCount; i++)
            {
                // Reloads when the position reaches a cluster boundary. With 4096-byte clusters,
                // startPos 4090 and 10 bytes, cluster 0 supplies 6 bytes and cluster 1 supplies
                // the remaining 4.
                if ((startPos + i) % __BitmapSpace.ClusterSize == 0 && i > 0)
                {
                    bitmapCluster = (startPos + i) / __BitmapSpace.ClusterSize;
                    __BitmapSpace.ReadClusters(bitmapCluster, 1, buffer);
                }
                
                byte pattern = Marshal.ReadByte(buffer.Data, (int) ((startPos + i) % __BitmapSpace.ClusterSize));
                Marshal.WriteByte(destination.Data, (int) i, pattern);
            }
        }

        /// <summary>
        /// Integer division, so for example 1001 clusters give 125 bytes.
        /// </summary>
        public ulong Size => __TotalClusters / 8;
    }
}
