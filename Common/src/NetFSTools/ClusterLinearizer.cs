/*
 * Turns a cluster-addressed space into a linear byte space. ReadData splits a byte range into a
 * partial head cluster, whole middle clusters and a partial tail cluster. The middle clusters go
 * straight into the destination, while the head and tail pass through one shared single-cluster
 * buffer under a lock. ReadAllByBlocks walks the whole space in blocks, and Size reports either a
 * caller-set limit or the full cluster capacity.
 */
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
	public sealed class ClusterLinearizer : ILinearSpace
	{
		/// <summary>
		/// Without a limit, Size reports ClusterCount * ClusterSize.
		/// </summary>
		public ClusterLinearizer(IClusterSpace target)
		{
			this.Target = target;
			this.__TemporaryBuffer = new Segment(target.ClusterSize);
		}

		public ClusterLinearizer(IClusterSpace target, ulong sizeLimit)
		{
			this.Target = target;
			this.__SizeLimit = sizeLimit;
			this.__TemporaryBuffer = new Segment(target.ClusterSize);
		}

		public void ReadData(ulong startPosition, uint bytesCount, Segment destination)
		{
			SpaceException.AssertParameters(this, startPosition, bytesCount, destination);

			uint clusterSize = this.Target.ClusterSize;

			ulong clusterNumber = startPosition / clusterSize;

			// Only the single-cluster path uses this; there bytesCount is below clusterSize, so
			// the count is always raised from 0 to 1.
			uint clustersCount = bytesCount / clusterSize;

			if (clustersCount == 0)
				clustersCount = 1;

			// Example: with 512-byte clusters, start 1000 and 100 bytes, clusterNumber is 1 and
			// the skip is 488; 24 head bytes are copied, then cluster 2 supplies the remaining 76
			// as the tail.
			uint bytesSkipCount = (uint)(startPosition % clusterSize);

			// The temporary buffer is shared between calls, so concurrent reads are serialised
			// here.
			lock (__Lock)
			{
				// Only a range that ends strictly inside its first cluster takes this path; one
				// ending exactly on a boundary goes through the head step and then returns.
				if (bytesCount < clusterSize - bytesSkipCount)
				{
					this.Target.ReadClusters(clusterNumber, clustersCount, __TemporaryBuffer);
					destination.FillFrom(__TemporaryBuffer, bytesSkipCount, 0, bytesCount);
					return;
				}

				uint currentOffset = 0;

				if (bytesSkipCount != 0)
				{
					this.Target.ReadClusters(clusterNumber, 1, __TemporaryBuffer);

					uint copyCount = clusterSize - bytesSkipCount;
					destination.FillFrom(__TemporaryBuffer, bytesSkipCount, currentOffset, copyCount);
					currentOffset += copyCount;
					bytesCount -= copyCount;
					++clusterNumber;
				}

				uint clusterCount = bytesCount / clusterSize;
				uint restCount = bytesCount % clusterSize;

				if (clusterCount != 0)
				{
					// Whole clusters are read straight into the destination at the current offset,
					// with no extra copy.
					this.Target.ReadClusters(clusterNumber, clusterCount, destination.Slice(currentOffset));
					currentOffset += clusterSize * clusterCount;
				}

				if (restCount == 0)
					return;

				// The tail lies in the cluster after the whole ones just read.
				this.Target.ReadClusters(clusterNumber + clusterCount, 1, __TemporaryBuffer);
				destination.FillFrom(__TemporaryBuffer, 0, currentOffset, restCount);
			}
		}

		/// <summary>
		/// For blocks no larger than a cluster, every yielded slice points into one reused buffer,
		/// so it must be used before the next item is requested.
		/// </summary>
		public IEnumerable<Segment> ReadAllByBlocks(uint blockSize)
		{
			//block can be less then one cluster, so we have to work not with clsuter reading, but with block reading
			if (blockSize <= Target.ClusterSize)
			{
				Segment clusterBuffer = new Segment(Target.ClusterSize);

				for (ulong pos = 0; pos < Target.ClusterCount; ++pos)
				{
					Target.ReadClusters( pos, 1, clusterBuffer );

					for ( ulong blockPos = 0; blockPos < clusterBuffer.Size; blockPos += blockSize )
						yield return clusterBuffer.Slice( blockPos, blockSize );
				}
			}
			else // block is bigger then one cluster, we simple read it by blocks
			{
				for ( ulong pos = 0; pos < Size; pos += blockSize )
				{
					// The last block may be shorter: a Size of 1000 with 600-byte blocks yields
					// 600 and then 400.
					uint count = (uint)System.Math.Min( (ulong)blockSize, Size - pos );

					Segment blockBuffer = new Segment( count );

					ReadData( pos, count, blockBuffer );

					yield return blockBuffer;
				}
			}
		}

		public ulong Size
		{
			get
			{
				// ulong.MaxValue serves as the marker for no limit.
				if ( __SizeLimit != ulong.MaxValue )
					return __SizeLimit;
				return Target.ClusterCount * Target.ClusterSize;
			}
		}

		public IClusterSpace Target { get; }

		Segment __TemporaryBuffer;

		ulong __SizeLimit = ulong.MaxValue;

		readonly object __Lock = new object();


		public long GetAbsoluteByte(long relativeByte)
		{
			// Example: byte 1500 with 512-byte clusters passes index 2 to GetAbsoluteSector, whose
			// result is returned unchanged.
			return Target.GetAbsoluteSector(relativeByte / Target.ClusterSize);
		}
	} // ClusterLinearizer
} // NetFSTools
