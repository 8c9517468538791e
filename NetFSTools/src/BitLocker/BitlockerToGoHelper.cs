/*
 * Configures the shared helper base with fixed layout values and its display name, adding no
 * behaviour of its own.
 */
using Common;

namespace NetFSTools.BitLocker
{
    internal class BitlockerToGoHelper : BitlockerHelper
    {
        private const string WINDOWS_TOGO_BITLOCKER_NAME = "BitLocker To Go";

        public BitlockerToGoHelper(IClusterSpace Space, Segment startSegment, ulong AbsoluteStartOffset)
            : base(Space, startSegment, AbsoluteStartOffset, 3, 512, 8, 440, 8, 80, 16, WINDOWS_TOGO_BITLOCKER_NAME)
        {
        }
    }
}
