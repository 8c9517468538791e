/*
 * Keeps Segment buffers for reuse, grouped by their exact size; Allocate and Free run under a lock
 * on the pool.
 */
using Common;
using System;
using System.Collections.Generic;

namespace EWFLib;

public sealed class EWFBufferPool : IDisposable
{
	private readonly IDictionary<uint, Queue<Segment>> __Free = new Dictionary<uint, Queue<Segment>>();

	private readonly HashSet<Segment> __Allocated = new HashSet<Segment>();

	public Segment Allocate(uint size)
	{
		lock (this)
		{
			// The first request for a size seeds its queue with one new buffer, which is dequeued
			// just below.
			if (!__Free.TryGetValue(size, out var value))
			{
				value = new Queue<Segment>();
				value.Enqueue(new Segment(size));
				__Free[size] = value;
			}
			Segment segment = ((value.Count > 0) ? value.Dequeue() : new Segment(size));
			__Allocated.Add(segment);
			return segment;
		}
	}

	public void Free(Segment segment)
	{
		lock (this)
		{
			// A slice is traced back to the buffer it refers to. Only a buffer recorded as
			// allocated is requeued, so a second Free of the same buffer does nothing.
			while (segment.ReferencedSegment != null)
			{
				segment = segment.ReferencedSegment;
			}
			if (__Allocated.Remove(segment))
			{
				__Free.TryGetValue((uint)segment.Size, out var value);
				value.Enqueue(segment);
			}
		}
	}

	public void Dispose()
	{
		lock (this)
		{
			foreach (Queue<Segment> value in __Free.Values)
			{
				EWFHelper.Dispose(value);
			}
			EWFHelper.Dispose(__Allocated);
		}
	}
}
