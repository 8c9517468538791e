/*
 * Serves byte reads of an ATADisk to the hex editor through a sector cache. Setting FromOffset or
 * ReadCount starts ReadDataFromSource on the thread pool, which fills the Data window sector by
 * sector through GetSector and then reads neighbouring sectors ahead. ReadSector reads one sector
 * under __ReadLock into the cache, or records it as bad. __SectorsOnRead makes other callers wait
 * while the same sector is being read. The cache drops a third of its entries in insertion order
 * once it holds more than 20 MiB worth of sectors. IsDataChanged is raised when the window or the
 * cache changes.
 */
using Common;
using ATADevices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ATADevices.Ethernet;

namespace GUILib.Controls.HexEditor
{
    public class DiskData : IDataSource, IDisposable
    {
        private const ulong CACHE_SIZE = 20 * 1024 * 1024; //20Mb
        private const int ADDITIONAL_STANDART_SECTORS_READ = 16;
        private const int READ_TIMEOUT = 3000;

        private readonly ATADisk __DataSource;
        private readonly Segment __SectorBuffer;
        private readonly object __ReadLock = new object();
        private readonly object __DataLock = new object();
        private byte[] __Data = null;
        private ulong __FromOffset = 0;
        private uint __ReadCount = 0;
        private uint __LastReadCount = 0;

        /// <summary>
        /// Cached sectors by LBA. It is guarded by __ReadLock, as are __BadSectors and
        /// __CacheQueue.
        /// </summary>
        private readonly Dictionary<long, byte[]> __Cache = new Dictionary<long, byte[]>();
        private readonly List<long> __BadSectors = new List<long>();
        /// <summary>
        /// Insertion order of cached LBAs, used by FreeChunk to find the oldest entries.
        /// </summary>
        private readonly Queue<long> __CacheQueue = new Queue<long>();
        /// <summary>
        /// LBAs currently being read. ReadSector polls it so the same sector is not read twice at
        /// once.
        /// </summary>
        private readonly ConcurrentDictionary<long, bool> __SectorsOnRead = new ConcurrentDictionary<long, bool>();

        private bool __Disposed = false;

        public DiskData(ATADisk dataSource)
        {
            __DataSource = dataSource;
            SectorSize = dataSource.SectorSize;
            SectorCount = __DataSource.SectorCount;
            BytesCount = SectorCount * SectorSize;
            // For example, 512-byte sectors give 20971520 / 512 = 40960 cached sectors.
            CacheSizeInSectors = (uint)(CACHE_SIZE / SectorSize);
            // The window starts as one sector long.
            __ReadCount = dataSource.SectorSize;
            __SectorBuffer = new Segment(SectorSize);
        }

        public uint SectorSize { get; }

        public ulong BytesCount { get; }

        private uint CacheSizeInSectors { get; }

        public bool IsDataChanged { get; set; } = false;

        public byte[] Data
        {
            get
            {
                return __Data;
            }
            set
            {
                lock (__DataLock)
                {
                    __Data = value;
                    IsDataChanged = true;
                }
            }
        }

        public ulong FromOffset
        {
            get
            {
                return __FromOffset;
            }
            set
            {
                // Setting the same offset again does not start a new read once data exists.
                if (FromOffset == value && __Data != null)
                    return;
                if (value >= BytesCount)
                    throw new IndexOutOfRangeException("Out of disk range");

                __FromOffset = value;
                IsDataChanged = true;

                Task.Run(ReadDataFromSource);
            }
        }

        public uint ReadCount
        {
            get
            {
                return __ReadCount;
            }
            set
            {
                __ReadCount = value;

                Task.Run(ReadDataFromSource);
            }
        }

        public ulong SectorCount { get; }

        public bool IsClientDevice => __DataSource is IClientDevice;

        public DSEthernetChannel Channel => __DataSource.Channel as DSEthernetChannel;

        /// <summary>
        /// The offset and count are captured at entry. isCanceled then stops a stale run when a
        /// newer request has changed either one. A new buffer is allocated only when the count
        /// changed since the last read. Otherwise the old buffer is refilled in place.
        /// </summary>
        public void ReadDataFromSource()
        {

            ulong fromOffset = FromOffset;
            uint prevReadCount = ReadCount;
            bool isCanceled() => fromOffset != FromOffset || !(prevReadCount == ReadCount);

            lock (__DataLock)
            {
                if (isCanceled())
                    return;
                byte[] data;
                if (__LastReadCount != ReadCount)
                {
                    data = new byte[ReadCount];
                    Data = data;
                    __LastReadCount = ReadCount;
                }
                else
                    data = Data;

                // With 512-byte sectors and FromOffset 1300: lba is 2, begining is 276, and
                // reminder is 236, the bytes the first sector supplies. reminder is capped when
                // the window is smaller.
                long lba = (long)(FromOffset / __DataSource.SectorSize);
                uint begining = (uint)((long)FromOffset - lba * __DataSource.SectorSize);
                uint reminder = __DataSource.SectorSize - begining;
                if (reminder > data.Length)
                    reminder = (uint)data.Length;

                if (isCanceled())
                    return;

                Array.Copy(GetSector(lba), begining, data, 0, reminder);
                Data = data;
                IsDataChanged = true;

                while (true)
                {
                    // Sectors before the last one are copied whole while more than a sector is
                    // still needed. The final partial piece ends the loop. In the example with
                    // ReadCount 1024, sector 3 is copied whole, then 276 bytes of sector 4 are
                    // copied.
                    if ((ulong)(++lba) < (__DataSource.SectorCount -  1))
                    {
                        uint dataRemainder = (uint)data.Length - reminder;
                        if (dataRemainder > __DataSource.SectorSize)
                        {
                            if (isCanceled())
                                return;
                            Array.Copy(GetSector(lba), 0, data, reminder, __DataSource.SectorSize);
                            reminder += __DataSource.SectorSize;
                        }
                        else
                        {
                            if (isCanceled())
                                return;
                            Array.Copy(GetSector(lba), 0, data, reminder, dataRemainder);
                            break;
                        }

                        IsDataChanged = true;
                    }
                    else if (lba == (long)(__DataSource.SectorCount - 1))
                    {
                        if (isCanceled())
                            return;
                        Array.Copy(GetSector(lba), 0, data, reminder, Math.Min((int)((uint)data.Length - reminder), SectorSize));
                        break;
                    }
                    else
                        break;
                }
                // Read-ahead starts around the last sector touched, which is 4 in the example.
                Task.Run(() => QueueReadAdditionalSectors(lba));
            }
        }

        /// <summary>
        /// Blocks until the sector is read or known to be bad. When the sector is not cached, the
        /// result is a zero-filled array. Otherwise it is the cached array itself, so SetValue
        /// changes show through it.
        /// </summary>
        public byte[] GetSector(long LBA)
        {
            ReadSector(LBA, false);
            byte[] sector;
            lock (__ReadLock)
                __Cache.TryGetValue(LBA, out sector);
            if (sector == null)
                sector = new byte[SectorSize];
            return sector;
        }

        public byte GetByte(ulong offset)
        {
            long lba = (long)(offset / __DataSource.SectorSize);
            // Offsets past the end of the disk throw OverflowException.
            if (offset >= BytesCount)
                throw new OverflowException();
            byte[] sector = GetSector(lba);
            return sector[offset % __DataSource.SectorSize];
        }

        /// <summary>
        /// Moves to the next sector at each boundary. For example, with 512-byte sectors, offset
        /// 510 and count 4 read bytes 510 and 511 of sector 0, then bytes 0 and 1 of sector 1.
        /// </summary>
        public byte[] GetBytes(ulong offset, int count)
        {
            byte[] result = new byte[count];
            long lba = (long)(offset / __DataSource.SectorSize);
            byte[] sector = GetSector(lba);
            int index = (int)(offset % __DataSource.SectorSize);
            for (int i = 0; i < count; i++)
            {
                long curLba = (long)((offset + (ulong)i) / __DataSource.SectorSize);
                if (curLba != lba)
                {
                    lba = curLba;
                    sector = GetSector(lba);
                    index = 0;
                }
                result[i] = sector[index];
                index++;
            }
            return result;
        }

        /// <summary>
        /// Forgetting bad sectors as well means later reads try the disk again.
        /// </summary>
        public void Clear()
        {
            lock (__ReadLock)
            {
                __Cache.Clear();
                __CacheQueue.Clear();
                __BadSectors.Clear();
            }
        }

        /// <summary>
        /// Only a cached sector is changed. When the sector is not cached, the write has no effect.
        /// </summary>
        public void SetValue(ulong offset, byte value)
        {
            long LBA = (long)(offset / SectorSize);
            lock (__ReadLock)
            {
                if (__Cache.TryGetValue(LBA, out byte[] sector))
                {
                    sector[(uint)(offset % SectorSize)] = value;
                }
            }
        }

        /// <summary>
        /// A caller allowed to drop the read gives up after waiting more than READ_TIMEOUT for
        /// another reader, which is 61 polls of 50 ms. Other callers wait as long as it takes. The
        /// state is checked again inside the lock because another thread may have finished the
        /// sector meanwhile. The lock also guards the shared __SectorBuffer. A failed read puts the
        /// LBA on the bad list.
        /// </summary>
        public void ReadSector(long LBA, bool canBeDropped)
        {
            if (LBA < 0 || (ulong)LBA >= SectorCount)
                return;

            var waitCounter = 0;
            while (__SectorsOnRead.TryGetValue(LBA, out var _))
            {
                Thread.Sleep(50);
                if (canBeDropped)
                {
                    waitCounter++;
                    if (waitCounter * 50 > READ_TIMEOUT)
                        return;
                }
            }
            SectorState state = GetSectorState(LBA);
            if (state == SectorState.READY || state == SectorState.BAD)
                return;

            try
            {
                __SectorsOnRead.TryAdd(LBA, true);
                lock (__ReadLock)
                {
                    if (__Disposed)
                        return;

                    state = GetSectorState(LBA);
                    if (state == SectorState.READY || state == SectorState.BAD)
                        return;

                    if (__DataSource.ReadSectors(LBA, count: 1, __SectorBuffer, READ_TIMEOUT) == DiskResult.READ_OK)
                    {
                        PutSectorToCache(__SectorBuffer, LBA);
                    }
                    else
                    {
                        __BadSectors.Add(LBA);
                    }
                    IsDataChanged = true;
                }
            }
            finally
            {
                // The in-flight mark is removed even on early return or exception, so waiting
                // callers are released.
                __SectorsOnRead.TryRemove(LBA, out _);
            }
        }

        /// <summary>
        /// Reads lbCount sectors into the caller's buffer and caches each one not already cached,
        /// taking the slice at i * SectorSize. A failed read caches nothing and marks nothing as
        /// bad.
        /// </summary>
        public void ReadSectors(long lba, int lbCount, Segment buffer)
        {
            if (lba < 0 || lbCount < 0)
                return;
            lock (__ReadLock)
            {
                if (__DataSource.ReadSectors(lba, lbCount, buffer, READ_TIMEOUT) == DiskResult.READ_OK)
                {
                    for (int i = 0; i < lbCount; i++)
                    {
                        if (__Cache.ContainsKey(lba + i))
                            continue;
                        PutSectorToCache(buffer.Slice((ulong)(i * SectorSize), SectorSize), lba + i);
                    }
                }
            }
        }

        /// <summary>
        /// The LBA is queued for eviction order each time it is stored.
        /// </summary>
        private void PutSectorToCache(Segment sector, long LBA)
        {
            __Cache[LBA] = sector.GetByteArray();
            __CacheQueue.Enqueue(LBA);

            if (__Cache.Count > CacheSizeInSectors)
                FreeChunk();
        }

        /// <summary>
        /// Removes Count / 3 of the oldest entries. For example, 40961 entries lose 13653 and keep
        /// 27308.
        /// </summary>
        private void FreeChunk()
        {
            int chunkSize = __Cache.Count / 3;
            for (; chunkSize > 0; chunkSize--)
            {
                long LBA = __CacheQueue.Dequeue();
                __Cache.Remove(LBA);
            }
        }

        /// <summary>
        /// A cached copy wins over the bad list. Sectors never requested also report LOADING.
        /// </summary>
        public SectorState GetSectorState(long LBA)
        {
            lock (__ReadLock)
            {
                if (__Cache.ContainsKey(LBA))
                    return SectorState.READY;
                if (__BadSectors.Contains(LBA))
                    return SectorState.BAD;
            }
            return SectorState.LOADING;
        }

        /// <summary>
        /// Reads up to 16 sectors on each side of LBA, clamped to the disk, with an exclusive end.
        /// For example, LBA 4 reads sectors 0 to 19. Reads here can be dropped, so they give up
        /// instead of waiting long for other readers.
        /// </summary>
        private void QueueReadAdditionalSectors(long LBA)
        {
            long startLba = Math.Max(0, LBA - ADDITIONAL_STANDART_SECTORS_READ);
            long endLba = Math.Min((long)__DataSource.SectorCount, LBA + ADDITIONAL_STANDART_SECTORS_READ);
            for (long additionalLba = startLba; additionalLba < endLba; additionalLba++)
                ReadSector(additionalLba, canBeDropped: true);
        }

        /// <summary>
        /// ReadSector checks this flag inside the lock and stops issuing disk reads once it is set.
        /// </summary>
        public void Dispose()
        {
            __Disposed = true;
        }
    }
}
