// Stand-in for the ATA device library, which is not in the tree (it drives the DiskSense unit's
// ATA channels). It holds only the members GUILib calls. A disk is backed by a stream (an image
// of the disk), so the hex editor reads real bytes through it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Common;

namespace ATADevices
{
    public enum DiskResult
    {
        READ_OK,
        READ_ERROR
    }

    /// <summary>
    /// A disk could not do what was asked (an unreadable sector, a failed command).
    /// </summary>
    public class DiskException : Exception
    {
        public DiskException(string message) : base(message)
        {
        }
    }

    public enum ATADeviceLocation
    {
        Master,
        Slave
    }

    /// <summary>
    /// A device reached through another unit (a client of a remote channel).
    /// </summary>
    public interface IClientDevice
    {
    }

    public abstract class ATADevice
    {
        protected ATADevice(ATAChannel channel, ATADeviceLocation location)
        {
            Channel = channel;
            Location = location;
        }

        public ATAChannel Channel { get; }

        public ATADeviceLocation Location { get; }
    }

    /// <summary>
    /// A position on a channel where no drive answered.
    /// </summary>
    public class ATAUnknownDevice : ATADevice
    {
        public ATAUnknownDevice(ATAChannel channel, ATADeviceLocation location) : base(channel, location)
        {
        }
    }

    public class ATADisk : ATADevice
    {
        private readonly Stream __Media;
        private readonly object __Lock = new object();

        public ATADisk(ATAChannel channel, ATADeviceLocation location, string model, string serial, uint sectorSize, Stream media)
            : base(channel, location)
        {
            Model = model;
            Serial = serial;
            SectorSize = sectorSize;
            __Media = media;
            SectorCount = (ulong)media.Length / sectorSize;
        }

        public string Model { get; }

        public string Serial { get; }

        public uint SectorSize { get; }

        public ulong SectorCount { get; }

        public ulong Capacity => SectorCount * SectorSize;

        /// <summary>
        /// Reads count sectors from lba into buffer. Sectors beyond the end of the disk fail the
        /// read, as a drive does with an out-of-range address.
        /// </summary>
        public DiskResult ReadSectors(long lba, int count, Segment buffer, int timeout)
        {
            if (lba < 0 || count < 0 || (ulong)lba + (ulong)count > SectorCount)
                return DiskResult.READ_ERROR;

            byte[] data = new byte[count * SectorSize];
            lock (__Lock)
            {
                __Media.Position = lba * SectorSize;
                int read = 0;
                while (read < data.Length)
                {
                    int n = __Media.Read(data, read, data.Length - read);
                    if (n == 0)
                        return DiskResult.READ_ERROR;
                    read += n;
                }
            }
            Marshal.Copy(data, 0, buffer.Data, data.Length);
            return DiskResult.READ_OK;
        }
    }

    public class ATAChannel
    {
        /// <summary>
        /// Index 0 is the master position, index 1 the slave.
        /// </summary>
        public ATADevice[] Devices { get; } = new ATADevice[2];
    }

    /// <summary>
    /// The ATA status and error registers, bit by bit.
    /// </summary>
    public class ATAStatus
    {
        public ATAStatus(byte status, byte error)
        {
            Busy = (status & 0x80) != 0;
            ReadyBit = (status & 0x40) != 0;
            Fault = (status & 0x20) != 0;
            Drsc = (status & 0x10) != 0;
            Dreq = (status & 0x08) != 0;
            Corr = (status & 0x04) != 0;
            Index = (status & 0x02) != 0;
            Error = (status & 0x01) != 0;

            Erbbk = (error & 0x80) != 0;
            Erunc = (error & 0x40) != 0;
            Eridnf = (error & 0x10) != 0;
            Erabrt = (error & 0x04) != 0;
            Ert0Nf = (error & 0x02) != 0;
            Eramnf = (error & 0x01) != 0;
        }

        public bool Busy { get; }
        public bool ReadyBit { get; }
        public bool Fault { get; }
        public bool Drsc { get; }
        public bool Dreq { get; }
        public bool Corr { get; }
        public bool Index { get; }
        public bool Error { get; }
        public bool Erbbk { get; }
        public bool Erunc { get; }
        public bool Eridnf { get; }
        public bool Erabrt { get; }
        public bool Ert0Nf { get; }
        public bool Eramnf { get; }
    }
}
