/*
 * Value keys for partitions: a plain Partition is identified by its index, and a NestedPartition
 * by its index plus the index of its container. The static factories return one subclass or the
 * other. Equals and GetHashCode are overridden in each, so instances compare by value and can
 * serve as dictionary or set keys.
 */
namespace NetFSTools
{
    public abstract class PartitionIndex
    {
        public int PartitionIndexNumber { get; }

        public PartitionIndex(int partitionIndexNumber)
        {
            PartitionIndexNumber = partitionIndexNumber;
        }

        public static PartitionIndex CreatePartition(int partitionIndexNumber)
        {
            return new Partition(partitionIndexNumber);
        }

        public static PartitionIndex CreateNestedPartition(int partitionIndexNumber, int containerIndex)
        {
            return new NestedPartition(partitionIndexNumber, containerIndex);
        }

        public class Partition : PartitionIndex
        {
            public Partition(int partitionIndexNumber) : base(partitionIndexNumber)
            {
            }

            /// <summary>
            /// A Partition never equals a NestedPartition, even with the same index, because each
            /// Equals requires its own type.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is Partition partition &&
                    PartitionIndexNumber == partition.PartitionIndexNumber;
            }

            public override int GetHashCode()
            {
                return PartitionIndexNumber.GetHashCode();
            }
        }

        public class NestedPartition : PartitionIndex
        {
            public NestedPartition(int partitionIndexNumber, int containerIndex) : base(partitionIndexNumber)
            {
                ContainerIndex = containerIndex;
            }

            public int ContainerIndex { get; }

            public override bool Equals(object obj)
            {
                return obj is NestedPartition partition &&
                    PartitionIndexNumber == partition.PartitionIndexNumber &&
                    ContainerIndex == partition.ContainerIndex;
            }

            public override int GetHashCode()
            {
                // XOR lets different pairs share a hash: (1, 2) and (2, 1) both give 3. Equals
                // still tells them apart.
                return PartitionIndexNumber.GetHashCode() ^ ContainerIndex.GetHashCode();
            }
        }
    }
}
