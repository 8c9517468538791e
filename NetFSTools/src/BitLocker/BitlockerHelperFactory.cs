/*
 * Reads one cluster at startSector and picks a helper class by matching signatures at fixed
 * offsets, returning null when nothing matches. Each helper gets the space, the read cluster and a
 * start position in bytes equal to startSector times ClusterSize.
 */
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.BitLocker
{
    internal class BitlockerHelperFactory
    {
        private static readonly byte[] __BitlockerStandardHeaderSignature = new byte[] {0x2D, 0x46, 0x56, 0x45, 0x2D, 0x46, 0x53, 0x2D};
        private static readonly byte[] __BitlockerToGoHeaderSignature     = new byte[] {0x4D, 0x53, 0x57, 0x49, 0x4E, 0x34, 0x2E, 0x31};

        public static BitlockerHelper? GetBitlockerHelper(IClusterSpace space, ulong startSector)
        {
            var segment = new Segment(space.ClusterSize);
            space.ReadClusters(startSector, 1, segment);

            // The version-2 marker is tried before the other marker; a block with the standard
            // signature but neither marker falls through to the check below.
            if (BitlockerHelper.MatchSignature(segment, __BitlockerStandardHeaderSignature, 3))
            {
                if (BitlockerHelper.MatchSignature(segment, BitlockerHelper.VERSION_2_DISTINCTIVE_SIGNATURE, 36))
                {
                    return new BitlockerWindows7PHelper(space, segment, startSector * space.ClusterSize);
                }

                if (BitlockerHelper.MatchSignature(segment, BitlockerHelper.VISTA_DISTINCTIVE_SIGNATURE, 32))
                {
                    return new BitlockerVistaHelper(space, segment, startSector * space.ClusterSize);
                }
            }

            // The second signature alone is not enough; five single bytes must also hold fixed
            // values.
            if (BitlockerHelper.MatchSignature(segment, __BitlockerToGoHeaderSignature, 3) && BitlockerToGoMatches(segment))
            {
                return new BitlockerToGoHelper(space, segment, startSector * space.ClusterSize);
            }

            return null;
        }

        private static bool BitlockerToGoMatches(Segment segment)
        {
            if (Marshal.ReadByte(segment.Data, 17) == 0 &&
                Marshal.ReadByte(segment.Data, 22) == 0 &&
                Marshal.ReadByte(segment.Data, 24) == 63 &&
                Marshal.ReadByte(segment.Data, 48) == 1 &&
                Marshal.ReadByte(segment.Data, 50) == 6)
            {
                return true;
            }

            return false;
        }
    }
}
