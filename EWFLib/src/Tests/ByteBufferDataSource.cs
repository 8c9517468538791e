/*
 * In-memory segment data source for tests. Reads and writes go to a MemoryStream at absolute
 * offsets, each under a lock on that stream, and equality compares the stream contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Common;

namespace EWFLib.Tests;

/// <summary>
/// Источник данных сегментов, использующий в качестве источника экземпляр MemoryStream
/// </summary>
internal class ByteBufferDataSource(MemoryStream buffer) : IDataSource, IDisposable, IFlushable {
    /// <summary>
    /// Внутренний MemoryStream
    /// </summary>
    public MemoryStream Buffer { get; } = buffer ?? throw new ArgumentNullException(nameof (buffer));

    /// <summary>
    /// Размер внутреннего MemoryStream
    /// </summary>
    public ulong Size => (ulong)Buffer.Length;

    /// <summary>
    /// MemoryStream доступен по записи
    /// </summary>
    public bool IsReadOnly => false;

    /// <inheritdoc />
    public override bool Equals(object? obj) {
        // Two sources are equal when their streams hold the same bytes, whichever instances they
        // are.
        if (obj is ByteBufferDataSource source) {
            lock (Buffer)
                return Buffer.ToArray().SequenceEqual(source.Buffer.ToArray());
        }

        return false;
    }

    /// <inheritdoc />
    public override int GetHashCode() {
        lock (Buffer)
            return Buffer.ToArray().GetHashCode();
    }

    /// <inheritdoc />
    public void Read(nint destination, uint byteCount, ulong dataOffset) {
        // Reads are clipped at the end of the stream: for example, length 100, offset 90 and 20
        // bytes requested copies 10. At or past the end nothing is copied and the destination is
        // left untouched.
        lock (Buffer) {
            Buffer.Position = (long)dataOffset;
            var count = Math.Min(byteCount, Buffer.Length - Buffer.Position);
            if (count > 0)
                Marshal.Copy(Buffer.ToArray(), (int)Buffer.Position, destination, (int)count);
        }
    }

    /// <inheritdoc />
    public void Write(nint source, uint byteCount, ulong dataOffset) {
        lock (Buffer) {
            // Writing at an offset beyond the current length extends the stream, and MemoryStream
            // fills the gap with zeros.
            Buffer.Position = (long)dataOffset;
            var buffer = new byte[byteCount];
            Marshal.Copy(source, buffer, 0, (int)byteCount);
            Buffer.Write(buffer, 0, (int)byteCount);
        }
    }

    /// <inheritdoc />
    public void Dispose() {
    }

    /// <inheritdoc />
    public void Flush() {
        // Flush on a MemoryStream has no effect; it is here to satisfy IFlushable.
        Buffer.Flush();
    }
}
