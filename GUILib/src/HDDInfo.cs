/*
 * Wraps one ATADevice as display strings for a list row. The constructor copies model, serial and
 * capacity from a disk, or fills localized not-detected text for an unknown device. The read-only
 * properties format the stored values each time they are read.
 */
using System;
using ATADevices;

namespace GUILib
{
    public class HDDInfo
    {
        string __Model;
        string __Serial;
        ulong __Size;
        ATADeviceLocation __Location; 
        ATADevice __Device; 
        ushort __Ports;

        public string Model { get { return __Model; } }
        public string Serial { get { return __Serial; } }
        public string Size { get { return __Size.ToString(); } }
        /// <summary>
        /// Formatted as uppercase hex without a prefix; since the constructor always stores 0xDDDD,
        /// this reads "DDDD".
        /// </summary>
        public string Ports { get { return String.Format("{0:X}", __Ports); } }
        public string Location 
        { 
            get
            {
                if (__Location == ATADeviceLocation.Master) return "Master";
                else return "Slave"; 
            }
        }

        public ATADevice Device { get { return __Device; } }

        public HDDInfo( ATADevice dev )
        {
            __Device = dev;

            ATADisk disk = dev as ATADevices.ATADisk; 

            // A device that is neither a disk nor an unknown device leaves Model and Serial null
            // and Size at 0.
            if (disk != null)
            {
                __Model = disk.Model;
                __Serial = disk.Serial;
                __Size = disk.Capacity;
            }
            else if (dev is ATADevices.ATAUnknownDevice)
            {
                __Model = Common.Str.Get("Common_NotDetected");
                __Serial = Common.Str.Get("Common_NotDetected");
                __Size = 0;
            }

            __Ports = 0xDDDD;
            __Location = dev.Location;
        }
    }

}
