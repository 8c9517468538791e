/*
 * Wraps a native mount-point list from LLHelpers.dll. The constructor gets a handle for a device
 * path, Count and MountPoint query it by index, and the finalizer releases it with
 * FreeDiskMountPoints.
 */
using System.Runtime.InteropServices;

namespace NetFSTools
{
    public class MountPoints
    {
        /// <summary>
        /// This handle is passed to every native query, and the finalizer frees it.
        /// </summary>
        private nint __MountPointsObj;

        [DllImport("LLHelpers.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern nint GetDiskMountPoints(string devicePath);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FreeDiskMountPoints(nint mountPointsObj);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint MountPointCount(nint mountPointsObj);

        [DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern string MountPoint(nint mountPointsObj, uint index);

        public MountPoints(string devicePath)
        {
            __MountPointsObj = GetDiskMountPoints(devicePath);
        }

        ~MountPoints()
        {
            FreeDiskMountPoints(__MountPointsObj);
        }

        public uint Count
        {
            get
            {
                return MountPointCount(__MountPointsObj);
            }
        }

        public string MountPoint(uint index)
        {
            return MountPoint(__MountPointsObj, index);
        }
    }
}
