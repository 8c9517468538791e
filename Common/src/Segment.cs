using System;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary>
    /// A block of unmanaged memory: owned (allocated here and freed on Dispose), borrowed from a pointer,
    /// or a slice that refers into another segment. It is also the linear space of its own bytes.
    /// </summary>
    public sealed class Segment : IDisposable, ICloneable, ILinearSpace
    {
        public Segment(int size) : this((ulong)size) { }

        public Segment(uint size) : this((ulong)size) { }

        public Segment(ulong size)
        {
            Size = size;
            Data = Marshal.AllocHGlobal((IntPtr)(long)Math.Max(size, 1UL));
            FreeOnDestroy = true;
            FillZero();
            SegmentTracker.Instance.Add(this);
        }

        /// <summary>
        /// Wraps memory that the caller holds; it is freed on Dispose only when <paramref name="freeOnDestroy"/> is set.
        /// </summary>
        public Segment(IntPtr data, uint size, bool freeOnDestroy)
        {
            Data = data;
            Size = size;
            FreeOnDestroy = freeOnDestroy;
            SegmentTracker.Instance.Add(this);
        }

        /// <summary>
        /// A view of the parent from <paramref name="offset"/> to its end.
        /// </summary>
        public Segment(Segment parent, uint offset) : this(parent, offset, (uint)(parent.Size - offset)) { }

        /// <summary>
        /// A view of <paramref name="size"/> bytes of the parent from <paramref name="offset"/>.
        /// </summary>
        public Segment(Segment parent, uint offset, uint size)
        {
            if ((ulong)offset + size > parent.Size)
                throw new ArgumentOutOfRangeException(nameof(size));
            ReferencedSegment = parent;
            Data = parent.Data + (int)offset;
            Size = size;
        }

        ~Segment()
        {
            Free();
        }

        public nint Data { get; private set; }

        public ulong Size { get; private set; }

        public IntPtr BufferPointer => Data;

        public bool FreeOnDestroy { get; }

        /// <summary>
        /// Set once the segment's data has been validated by its user.
        /// </summary>
        public bool Checked { get; set; }

        /// <summary>
        /// The segment this one is a slice of, or null.
        /// </summary>
        public Segment ReferencedSegment { get; }

        public Segment Slice(ulong offset) => Slice(offset, Size - offset);

        public Segment Slice(ulong offset, ulong size) => new Segment(this, checked((uint)offset), checked((uint)size));

        public Segment Slice(long offset, long size) => Slice((ulong)offset, (ulong)size);

        /// <summary>
        /// The first <paramref name="size"/> bytes from <paramref name="offset"/>, as a slice.
        /// </summary>
        public Segment Shrink(uint offset, uint size) => Slice(offset, size);

        public void FillFrom(Segment source, ulong sourceOffset, ulong destinationOffset, ulong count)
        {
            if (sourceOffset + count > source.Size || destinationOffset + count > Size)
                throw new ArgumentOutOfRangeException(nameof(count));
            HLCopyMemory(Data + (int)destinationOffset, source.Data + (int)sourceOffset, (uint)count);
        }

        public void FillFrom(Segment source, long sourceOffset, long destinationOffset, long count) =>
            FillFrom(source, (ulong)sourceOffset, (ulong)destinationOffset, (ulong)count);

        /// <summary>
        /// Copies as much of the source as fits.
        /// </summary>
        public void FillFrom(Segment source) => FillFrom(source, 0, 0, Math.Min(source.Size, Size));

        /// <summary>
        /// Copies <paramref name="count"/> bytes of the array (all of it when -1) to <paramref name="destinationOffset"/>.
        /// </summary>
        public void FillFrom(byte[] source, int count = -1, int destinationOffset = 0)
        {
            if (count < 0)
                count = source.Length;
            if ((ulong)(destinationOffset + count) > Size)
                throw new ArgumentOutOfRangeException(nameof(count));
            Marshal.Copy(source, 0, Data + destinationOffset, count);
        }

        public void FillZero() => FillValue(0);

        public void FillZero(ulong offset, ulong count) => FillValue(offset, count, 0);

        public void FillValue(byte value) => FillValue(0, Size, value);

        public void FillValue(ulong offset, ulong count, byte value)
        {
            if (offset + count > Size)
                throw new ArgumentOutOfRangeException(nameof(count));
            unsafe
            {
                byte* p = (byte*)Data + offset;
                for (ulong i = 0; i < count; i++)
                    p[i] = value;
            }
        }

        public void FillRandomly()
        {
            var bytes = new byte[Size];
            new Random().NextBytes(bytes);
            FillFrom(bytes);
        }

        public void ReadData(ulong offset, uint count, byte[] destination)
        {
            if (offset + count > Size)
                throw new ArgumentOutOfRangeException(nameof(count));
            Marshal.Copy(Data + (int)offset, destination, 0, (int)count);
        }

        public void ReadData(ulong offset, uint count, Segment destination) => destination.FillFrom(this, offset, 0, count);

        public long GetAbsoluteByte(long position) => position;

        public byte[] GetByteArray()
        {
            var result = new byte[Size];
            ReadData(0, (uint)Size, result);
            return result;
        }

        /// <summary>
        /// The state of bit <paramref name="bit"/>, counted from the low bit of the first byte.
        /// </summary>
        public bool BitState(ulong bit)
        {
            unsafe
            {
                return (((byte*)Data)[bit / 8] & (1 << (int)(bit % 8))) != 0;
            }
        }

        /// <summary>
        /// Finds the first bit at or after <paramref name="start"/> whose state is <paramref name="value"/>;
        /// <paramref name="index"/> gets its position, or the bit count when there is none.
        /// </summary>
        public bool FindBitFrom(ulong start, bool value, ref ulong index)
        {
            ulong bits = Size * 8;
            for (index = start; index < bits; index++)
            {
                if (BitState(index) == value)
                    return true;
            }
            return false;
        }

        public bool IsMemEqual(Segment other)
        {
            return other.Size == Size && Helper.ByteArrayCompare(GetByteArray(), other.GetByteArray());
        }

        /// <summary>
        /// A copy that owns its own memory.
        /// </summary>
        public object Clone()
        {
            var copy = new Segment(Size);
            copy.FillFrom(this);
            return copy;
        }

        public static void HLCopyMemory(IntPtr destination, IntPtr source, uint count)
        {
            unsafe
            {
                Buffer.MemoryCopy((void*)source, (void*)destination, count, count);
            }
        }

        public static void CopyBytesToSegment(byte[] source, Segment destination, int count = -1, int destinationOffset = 0) =>
            destination.FillFrom(source, count, destinationOffset);

        public static byte[] CopyBytesFromSegment(Segment source) => source.GetByteArray();

        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        private void Free()
        {
            if (Data == IntPtr.Zero)
                return;
            if (FreeOnDestroy)
            {
                Marshal.FreeHGlobal(Data);
                SegmentTracker.Instance.Remove(this);
            }
            Data = IntPtr.Zero;
            Size = 0;
        }
    }
}
