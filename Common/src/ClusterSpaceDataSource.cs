/*
 * Presents a cluster space as a read-only data source of a size the caller supplies. Reads are
 * converted from byte offsets into cluster reads by a ClusterLinearizer, and every write or flush
 * throws.
 */
using System;
using NetFSTools;

namespace Common
{
	public class ClusterSpaceDataSource : IDataSource, IFlushable
	{
		public ClusterSpaceDataSource( IClusterSpace clusterSpace, ulong size )
		{
			Check.NotNull(clusterSpace);

			__ClusterLinearizer = new ClusterLinearizer(clusterSpace);
			// Size is taken as given, not worked out from the cluster space.
			Size                = size;
		}

		public void Read( IntPtr destination, uint byteCount, ulong dataOffset )
		{
			__ClusterLinearizer.ReadData(dataOffset, byteCount, new Segment(destination, byteCount, false));
		}

		public void Write( IntPtr destination, uint byteCount, ulong dataOffset )
		{
			// Writing is refused, consistent with IsReadOnly returning true.
			throw new NotImplementedException( "ClusterSpaceDataSource is read-only!" );
		}

		public ulong Size { get; }

		public void Dispose()
		{
		}

		public void Flush()
		{
			throw new NotImplementedException( "ClusterSpaceDataSource is read-only!" );
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		#region Private members

		private readonly ClusterLinearizer __ClusterLinearizer;

		#endregion
	} // ClusterSpaceDataSource
} // Common
