/*
 * Reads an ILinearSpace from start to end on a background job, using a fixed pool of buffers
 * passed between two queues. The job takes a buffer from the free queue, fills it, and puts it
 * with its position on the ready queue. The consumer takes elements with DequeueReadyBuffer and
 * hands buffers back with EnqueueFreeBuffer. A null on the free queue ends the job, and a null on
 * the ready queue marks a failed read.
 */
using System;
using Common;

namespace NetFSTools.Space;

[ManageableJobStopable]
[ManageableJobPausable]
public class ThreadedSpaceReader : ManagableThreadJob
{
    /// <summary>
    /// SpacePosition is the byte offset in the space where the data in Buffer starts.
    /// </summary>
    public class SpaceReaderQueueElement
    {
        public ulong SpacePosition;
        public Segment Buffer;
    }

    public delegate void OnReaderExceptionProc(ThreadedSpaceReader reader,  ulong pos, uint readSize,Exception innerException);
    public delegate void OnReaderProgressProc(ThreadedSpaceReader reader, ulong bytesComplete);

    private readonly ResourceQueue<SpaceReaderQueueElement> __ReadyBuffers;
    private readonly ResourceQueue<Segment> __FreeBuffers;
    private readonly ILinearSpace __Space;

    public event OnReaderExceptionProc OnReaderException;
    public event OnReaderProgressProc OnReaderProgress;

    public ThreadedSpaceReader(ILinearSpace space,  uint bufferSize, uint buffers)
        : base(false)
    {
        __ReadyBuffers = new ResourceQueue<SpaceReaderQueueElement>(buffers);
        __FreeBuffers = new ResourceQueue<Segment>(buffers);
        __Space = space;
        for (uint n = 0 ; n < buffers; n++)
            __FreeBuffers.Enqueue(new Segment(bufferSize));
        // The events start bound to the virtual Do methods, which subclasses can override.
        OnReaderException = DoOnReaderException;
        OnReaderProgress = DoOnReaderProgress;
        CurrentReaderPosition = 0;
    }

    protected virtual void DoOnReaderException(ThreadedSpaceReader reader, ulong pos, uint readSize, Exception innerException) { }
    protected virtual void DoOnReaderProgress(ThreadedSpaceReader reader, ulong bytesComplete) {}

    protected override void DoOnStopQuery(ManagableThreadJob job)
    {
        base.DoOnStopQuery(job);
        // A null free buffer is the job's stop signal, and JobProc leaves its loop when it
        // dequeues one.
        __FreeBuffers.Enqueue(null);
    }

    
    protected override void JobProc(object context)
    {
        CurrentReaderPosition = 0;
        var readNextBuffer = true;
        Segment buffer = null;

        while (CurrentReaderPosition < __Space.Size)
        {
            if (IsStopping)
                break;
            if (readNextBuffer)
                buffer = __FreeBuffers.Dequeue();
            if (buffer == null)
                break;

            var size = (uint)buffer.Size;

            // The last read is cut to what remains and gets its own segment of exactly that size.
            // With a 10 MiB space and 4 MiB buffers, reads start at 0, 4 and 8 MiB, and the last
            // one is 2 MiB.
            if (CurrentReaderPosition + size > __Space.Size)
            {
                size = (uint)(__Space.Size - CurrentReaderPosition);
                buffer = new Segment(size);
            }
            
            EnterPausableSection();
            try
            {
                __Space.ReadData(CurrentReaderPosition, size, buffer);
                var el = new SpaceReaderQueueElement { Buffer = buffer, SpacePosition = CurrentReaderPosition};
                __ReadyBuffers.Enqueue(el);
                readNextBuffer = true;
            }
            catch (Exception ex)
            {
                SyncronizedCall(OnReaderException, this, CurrentReaderPosition, size, ex);
                __ReadyBuffers.Enqueue(null);
                // The buffer of the failed read is kept for the next position, while the failed
                // range is still skipped below.
                readNextBuffer = false;
            }
            finally
            {
                LeavePausableSection();
            }
            
            CurrentReaderPosition += size;
            SyncronizedCall(OnReaderProgress, this, CurrentReaderPosition);
        }
        ReadComplete = true;
    }

    public bool ReadComplete { get; private set; }

    public void Start()
    {
        Start(null);
    }

    public ulong CurrentReaderPosition { get; private set; }

    public void EnqueueFreeBuffer(Segment buffer)
    {
        __FreeBuffers.Enqueue(buffer);
    }

    public SpaceReaderQueueElement DequeueReadyBuffer()
    {
        // Locks on the ready queue so that the completion check and the dequeue happen together.
        lock(__ReadyBuffers)
        {
            // Once the reader finishes and the ready queue is empty, there is no more data.
            if (ReadComplete && __ReadyBuffers.Count == 0)
                return null;
            return __ReadyBuffers.Dequeue();
        }

    }
}
