/*
 * Turns the extent descriptors of a volume header into ExtentList mappings whose starts and
 * lengths are in 512-byte sectors.
 */
using NetFSTools.HFS.DataStructures.Native;

namespace NetFSTools.HFS.Utils
{
    public static class ExtentListFromHeader
    {
        /// <summary>
        /// Reads up to eight extents and stops at the first all-zero one; each mapping continues
        /// the virtual range at HighestVcn + 1. Example: blockSize 4096, start 10 and count 2 map
        /// to sector 80 for 16 sectors.
        /// </summary>
        public static ExtentList Get(HfsPlusForkData data, uint blockSize)
        {
            ExtentList result = new ExtentList();
            for (int i = 0; i < 8; i++)
            {
                if (data.extents[i].startBlock == 0 && data.extents[i].blockCount == 0)
                {
                    break;
                }
                result.AddMapping(result.Count == 0 ? 0 : result.HighestVcn + 1, (ulong)data.extents[i].startBlock * (ulong)(blockSize / 512), (ulong)data.extents[i].blockCount * (ulong)(blockSize / 512));
            }

            return result;
        }

        /// <summary>
        /// Works like the HFS+ overload on the three classic extents, with firstAllocationBlock
        /// added to each scaled start.
        /// </summary>
        public static ExtentList Get(HFSExtentRecord data, uint blockSize, ushort firstAllocationBlock)
        {
            ExtentList result = new ExtentList();
            for (int i = 0; i < 3; i++)
            {
                if (data.extents[i].startBlock == 0 && data.extents[i].blockCount == 0)
                {
                    break;
                }
                result.AddMapping(result.Count == 0 ? 0 : result.HighestVcn + 1, (ulong)data.extents[i].startBlock * (ulong)(blockSize / 512) + firstAllocationBlock, (ulong)data.extents[i].blockCount * (ulong)(blockSize / 512));
            }

            return result;
        }

        /// <summary>
        /// The start is used as given, without scaling, with a fixed length of 16.
        /// </summary>
        public static ExtentList Get(short firstBitmapBlock)
        {
            ExtentList result = new ExtentList();
            result.AddMapping(0, (ulong)firstBitmapBlock, 16);
            return result;
        }
    }
}
