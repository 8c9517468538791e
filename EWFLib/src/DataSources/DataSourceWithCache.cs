/*
 * Write-behind cache in front of another data source. Writes to consecutive offsets are copied
 * into a 2MB working segment. The segment is posted to a background writer task when one of these
 * happens: the write limit is reached, a write is not contiguous, the data would not fit, a read
 * overlaps it, or a flush is requested. The writer writes each segment to the source, optionally
 * flushes it to the OS, and returns the segment to a free pool for reuse. Reads and flushes
 * synchronise with the writer through monitors, and a writer failure is stored and rethrown on the
 * caller's next write or flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Common;

namespace EWFLib.DataSources
{
    internal class DataSourceWithCache : IDataSource
    {
        /// <summary>
        /// Capacity of each segment; a single write larger than this goes to the source directly.
        /// </summary>
        private const uint BUFFER_SIZE = 2097152; //2MB
        /// <summary>
        /// Number of buffered writes after which the segment is posted even if space remains.
        /// </summary>
        private const uint WRITE_COUNT_LIMIT = 4096;
        private readonly IDataSource __DataSource;
        /// <summary>
        /// Guards the working segment, its offset and position, and Size; the public methods take
        /// it first.
        /// </summary>
        private readonly object __Lock = new object();
        /// <summary>
        /// Guards the free-segment queue, which the writer refills from its own thread.
        /// </summary>
        private readonly object __BufferLock = new object();
        /// <summary>
        /// Waiters block on this monitor until the in-flight segment is written; the writer pulses
        /// it after each write or failure.
        /// </summary>
        private readonly object __ReadWriteLock = new object();
        /// <summary>
        /// Handshake for a flush to the OS: the flushing thread holds it before posting, so the
        /// writer's Pulse cannot come before the Wait.
        /// </summary>
        private readonly object __FlushInOSLock = new object();

        private Segment __WorkingBuffer = null!;
        /// <summary>
        /// True while the working segment has no start offset fixed; the next write then sets
        /// __DataOffset.
        /// </summary>
        private bool __IsFlushedInFile = true;
        private ulong __DataOffset;
        private uint __PositionInBuffer;
        private readonly Queue<Segment> __FreeSegments = new Queue<Segment>();
        /// <summary>
        /// Offset and length of the segment handed to the writer; both zero means nothing is in
        /// flight.
        /// </summary>
        private ulong __LastDataOffset;
        private uint __LastPositionInBuffer;
        
        /// <summary>
        /// Items are (segment, used bytes, target offset, flush-to-OS flag); capacity 1 lets at
        /// most one segment wait behind the one being written.
        /// </summary>
        private readonly BufferBlock<(Segment, uint, ulong, bool)> __OnWriteSegments = new BufferBlock<(Segment, uint, ulong, bool)>(new DataflowBlockOptions{ BoundedCapacity = 1 });
        private uint __WriteCount;
        private ulong __Size;
        private Exception? __WriteException;

        public bool IsReadOnly => __DataSource.IsReadOnly;

        public DataSourceWithCache(IDataSource dataSource)
        {
            __DataSource = dataSource;
            Size = __DataSource.Size;
            // A read-only source gets no working segment and no writer task, and Write throws
            // before using them.
            if (IsReadOnly)
            {
                return;
            }
            
            __WorkingBuffer = GetFreeBuffer(); 
            Task.Run(Writter);
        }

        public ulong Size
        {
            get { lock (__Lock) { return __Size; } }
            // Size only grows: at 1000, setting 600 leaves it at 1000. Apart from the constructor,
            // callers hold __Lock.
            set
            {
                if (value > __Size)
                {
                    __Size = value;
                }
            }
        }

        public void Dispose()
        {
            // Buffered data is posted and flushed first, then the queue is completed so the writer
            // loop ends, then the source is disposed.
            Flush();
            __OnWriteSegments.Complete();
            __DataSource.Dispose();
        }

        public void Read(nint destination, uint byteCount, ulong dataOffset)
        {
            lock (__Lock)
            {
                lock (__ReadWriteLock)
                {
                    WaitWritter();
                    // Overlap with the buffered range, e.g. a buffer at 4096 holding 512 bytes and
                    // a read at 4500: the segment is posted and the read waits for the writer's
                    // pulse before reading the source.
                    if (__DataOffset + __PositionInBuffer > dataOffset && __DataOffset <= dataOffset + byteCount && __PositionInBuffer != 0)
                    {
                        FlushWorkingBuffer(false);
                        Monitor.Wait(__ReadWriteLock);
                    }
                    __DataSource.Read(destination, byteCount, dataOffset);
                }
            }
            
        }

        public void Write(nint source, uint byteCount, ulong dataOffset)
        {
            if (IsReadOnly)
            {
                throw new IOException("DataSource is read-only!");
            }
            
            if (__WriteException != null)
            {
                throw __WriteException;
            }
                
            // A new segment starts after the write limit, on a non-contiguous offset, or when the
            // data would not fit. A single write larger than the segment goes straight to the
            // source once the writer has written the segments before it.
            lock (__Lock)
            {
                // With the segment starting at 8192 and holding 1024 bytes, a write at 9216
                // appends; a write at 10000, or one passing 2MB, posts the segment first.
                if (
                    __WriteCount >= WRITE_COUNT_LIMIT 
                    || __DataOffset + __PositionInBuffer != dataOffset 
                    || __PositionInBuffer + byteCount > __WorkingBuffer.Size)
                {
                    FlushWorkingBuffer(false);
                }

                if (byteCount > __WorkingBuffer.Size)
                {
                    WaitWritter();
                    __DataSource.Write(source, byteCount, dataOffset);
                    Size = dataOffset + byteCount;
                    return;
                }

                // The first write into an empty segment fixes its start offset.
                if (__IsFlushedInFile)
                {
                    __DataOffset = dataOffset;
                    __IsFlushedInFile = false;
                }

                Segment.HLCopyMemory((nint)(__WorkingBuffer.Data + __PositionInBuffer), source, byteCount);

                __PositionInBuffer += byteCount;
                __WriteCount++;
                Size = dataOffset + byteCount;
            }
        }

        private void FlushWorkingBuffer(bool flushDataSourceInOS)
        {
            if (__WriteException != null)
            {
                throw __WriteException;
            }
            lock (__Lock)
            {
                __IsFlushedInFile = true;
                // With nothing buffered it returns before posting, so no OS flush is requested.
                if (__PositionInBuffer == 0)
                {
                    return;
                }

                if (flushDataSourceInOS)
                {
                    Monitor.Enter(__FlushInOSLock);
                }

                lock (__ReadWriteLock)
                {
                    // The markers track only one segment, so the previous one must finish before
                    // they are overwritten.
                    WaitWritter();
                    __LastDataOffset = __DataOffset;
                    __LastPositionInBuffer = __PositionInBuffer;
                }

                // Post fails while the bounded queue is full; the loop retries until the writer
                // takes the waiting item.
                while (!__OnWriteSegments.Post((__WorkingBuffer, __PositionInBuffer, __DataOffset, flushDataSourceInOS)))
                {
                }
                
                __DataOffset = 0;
                // The posted segment now belongs to the writer; a recycled or new one becomes the
                // working segment.
                __WorkingBuffer = GetFreeBuffer();
                __PositionInBuffer = 0;
                __WriteCount = 0;

                if (flushDataSourceInOS)
                {
                    Monitor.Wait(__FlushInOSLock);
                    Monitor.Exit(__FlushInOSLock);
                }
            }
        }

        public void Flush()
        {
            FlushWorkingBuffer(true);
        }
        
        private async void Writter()
        {
            while (await __OnWriteSegments.OutputAvailableAsync())
            {
                (Segment Data, uint Size, ulong Offset, bool FlushInOS) item = await __OnWriteSegments.ReceiveAsync();
                try
                {
                    lock (__ReadWriteLock)
                    {
                        __DataSource.Write(item.Data.Data, item.Size, item.Offset);
                        // Clearing the markers and pulsing all waiters releases WaitWritter and
                        // any Read waiting on this segment.
                        __LastPositionInBuffer = 0;
                        __LastDataOffset = 0;
                        Monitor.PulseAll(__ReadWriteLock);
                    }

                    if (item.FlushInOS)
                    {
                        __DataSource.Flush();
                        lock (__FlushInOSLock)
                        {
                            Monitor.Pulse(__FlushInOSLock);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Waiters are still pulsed so they do not block forever; the stored error
                    // reaches callers later.
                    __WriteException = e;
                    lock (__ReadWriteLock)
                    {
                        Monitor.PulseAll(__ReadWriteLock);
                    }

                    if (item.FlushInOS)
                    {
                        lock (__FlushInOSLock)
                        {
                            Monitor.Pulse(__FlushInOSLock);
                        }
                    }
                }
                finally
                {
                    lock (__BufferLock)
                    {
                        // The segment is recycled whether the write succeeded or not.
                        __FreeSegments.Enqueue(item.Data);
                    }
                }
            }
        }

        private void WaitWritter()
        {
            lock (__ReadWriteLock)
            {
                // Posted segments are never empty, so a real in-flight segment always has a
                // nonzero length marker.
                if (__LastPositionInBuffer == 0 && __LastDataOffset == 0)
                {
                    return;
                }

                if (__WriteException != null)
                {
                    return;
                }
                
                Monitor.Wait(__ReadWriteLock);
            }
        }

        private Segment GetFreeBuffer()
        {
            lock (__BufferLock)
            {
                // Reuses a segment returned by the writer and allocates a new 2MB one only when
                // none is free.
                var segment = __FreeSegments.Count > 0 ? __FreeSegments.Dequeue() : null;
                if (segment == null)
                {
                    segment = new Segment(BUFFER_SIZE);
                }

                return segment;
            }
        }
    }
}
