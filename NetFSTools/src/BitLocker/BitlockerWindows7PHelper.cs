/*
 * Configures the shared helper base with fixed layout values and its display name, adding no
 * behaviour of its own.
 */
using Common;

namespace NetFSTools.BitLocker
{
    internal class BitlockerWindows7PHelper : BitlockerHelper
    {
        private const string WINDOWS_7P_BITLOCKER_NAME = "BitLocker Windows 7+";

        public BitlockerWindows7PHelper(IClusterSpace space, Segment startSegment, ulong absoluteStartOffset)
            : base(space, startSegment, absoluteStartOffset, 3, 512, 8, 0xB0, 8, 0x50, 0x10, WINDOWS_7P_BITLOCKER_NAME)
        {
        }
    }
}
