// Stand-in for the channel of a DiskSense unit reached over Ethernet (the device library is not in
// the tree). On the unit the hex search runs next to the drive and the program polls its state;
// here the search runs on a background task over the channel's master disk, polled the same way.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Common;

namespace ATADevices.Ethernet
{
    public class DSEthernetChannel : ATAChannel
    {
        private const int CHUNK_SECTORS = 256;

        private long __Lba;
        private long __FoundOffset = -1;
        private volatile bool __IsFinding;
        private CancellationTokenSource __Cancel;

        /// <summary>
        /// Searches for values after startOffset (isNext) or before it, from the sector of
        /// startOffset on.
        /// </summary>
        public void StartHexFinder(ulong startOffset, bool isNext, byte[] values)
        {
            StopHexFinder();
            var disk = (ATADisk)Devices[0];
            var cancel = __Cancel = new CancellationTokenSource();
            Interlocked.Exchange(ref __FoundOffset, -1);
            Interlocked.Exchange(ref __Lba, (long)(startOffset / disk.SectorSize));
            __IsFinding = true;
            Task.Run(() =>
            {
                try
                {
                    Find(disk, (long)startOffset, isNext, values, cancel.Token);
                }
                finally
                {
                    __IsFinding = false;
                }
            });
        }

        /// <summary>
        /// The sector being searched, whether the search still runs, and the offset found (-1 while
        /// none).
        /// </summary>
        public (long lba, bool isFinding, long foundOffset) FlushHexFinderState()
        {
            // Read before the offset: the offset is set before the search stops, so a stopped
            // search always shows its result.
            bool isFinding = __IsFinding;
            return (Interlocked.Read(ref __Lba), isFinding, Interlocked.Read(ref __FoundOffset));
        }

        public void StopHexFinder()
        {
            __Cancel?.Cancel();
        }

        private void Find(ATADisk disk, long start, bool isNext, byte[] values, CancellationToken token)
        {
            long size = (long)disk.Capacity;
            long first = isNext ? start + 1 : 0;
            long last = isNext ? size - values.Length : Math.Min(start - 1, size - values.Length);
            long count = last - first + 1;
            long chunk = CHUNK_SECTORS * (long)disk.SectorSize;

            for (long done = 0; done < count && !token.IsCancellationRequested; done += chunk)
            {
                long n = Math.Min(chunk, count - done);
                long low = isNext ? first + done : last - done - n + 1;
                Interlocked.Exchange(ref __Lba, (isNext ? low : low + n - 1) / disk.SectorSize);

                byte[] data = ReadBytes(disk, low, (int)n + values.Length - 1);
                if (data == null)
                    continue;

                for (long k = 0; k < n; k++)
                {
                    long i = isNext ? k : n - 1 - k;
                    int j = 0;
                    while (j < values.Length && data[i + j] == values[j])
                        j++;
                    if (j == values.Length)
                    {
                        Interlocked.Exchange(ref __FoundOffset, low + i);
                        return;
                    }
                }
            }
        }

        private static byte[] ReadBytes(ATADisk disk, long offset, int length)
        {
            long firstLba = offset / disk.SectorSize;
            long lastLba = (offset + length - 1) / disk.SectorSize;
            int sectors = (int)(lastLba - firstLba + 1);

            using Segment segment = new((uint)(sectors * disk.SectorSize));
            if (disk.ReadSectors(firstLba, sectors, segment, 3000) != DiskResult.READ_OK)
                return null;

            byte[] data = new byte[length];
            Marshal.Copy(segment.Data + (int)(offset - firstLba * disk.SectorSize), data, 0, length);
            return data;
        }
    }
}
