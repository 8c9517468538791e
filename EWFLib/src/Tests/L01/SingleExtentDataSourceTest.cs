/*
 * Checks that SingleExtentDataSource reports a size equal to its extent's length. The size is zero
 * with no extent, grows with writes from an unmanaged buffer into a memory-backed source, and
 * stays unchanged when a write offset is out of range. With an extent passed to the constructor,
 * the size is taken from that extent. Setup builds a fresh source and 512 pseudo-random bytes in
 * unmanaged memory before each test, and teardown frees that memory.
 */
namespace EWFLib.Tests.L01;

using System;
using System.IO;
using System.Runtime.InteropServices;

using ATADevices;

using EWFLib.L01;
using EWFLib.L01.Sections.Categories.FileEntries;

using NUnit.Framework;

[TestFixture]
internal class SingleExtentDataSourceTest
{
    // ---------------------------------------------------------------
    // Setup – runs before each [Test]
    // ---------------------------------------------------------------
    [SetUp]
    public void SetUp()
    {
        // The backing store is empty with room for 1024 bytes and the data source starts with no
        // extent at its end, so its reported size begins at 0.
        this._mockSrc = new ByteBufferDataSource(new MemoryStream(1_024));
        this._sut = new SingleExtentDataSource(this._mockSrc, null);

        // Source buffer and unmanaged pointer
        this._buffer = new byte[512];

        // A fixed seed makes the 512 bytes the same on every run.
        var rng = new Random(0);
        rng.NextBytes(this._buffer);

        // Write takes a raw pointer, so the bytes are copied into unmanaged memory that TearDown
        // must free.
        this._ptr = Marshal.AllocHGlobal(this._buffer.Length);
        Marshal.Copy(this._buffer, 0, this._ptr, this._buffer.Length);
    }

    [TearDown]
    public void TearDown() =>
        // Always release unmanaged memory
        Marshal.FreeHGlobal(this._ptr);

    [Test]
    public void InitialSize_IsZero() =>
        Assert.That(this._sut.Size, Is.Zero);

    // ---------------------------------------------------------------
    // Parameterized test – single Write call
    // ---------------------------------------------------------------
    [TestCase(0u, 512UL, false, TestName = "WriteAtZero_IncreasesSizeTo512")]
    [TestCase(1024u, 0UL, true, TestName = "WriteOutOfBounds_ThrowsAndKeepsSize")]
    public void SingleWriteBehavior(uint offset, ulong expectedSize, bool shouldThrow)
    {
        if (shouldThrow)
        {
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                this._sut.Write(this._ptr, (uint)this._buffer.Length, offset));
        }
        else
        {
            this._sut.Write(this._ptr, (uint)this._buffer.Length, offset);
        }

        // A write at 0 sets the size to its length, 512, while a write at offset 1024 throws and
        // the size stays at 0.
        Assert.That(this._sut.Size, Is.EqualTo(expectedSize));
    }

    // ---------------------------------------------------------------
    // Extra tests
    // ---------------------------------------------------------------
    [Test]
    public void MultipleWrites_AccumulateSize()
    {
        // Re-init SUT with 1 024-byte capacity to accept two 512 writes
        this._mockSrc = new ByteBufferDataSource(new MemoryStream(1_024));
        this._sut = new SingleExtentDataSource(this._mockSrc, null);

        this._sut.Write(this._ptr, (uint)this._buffer.Length, 0);
        // The second write starts at 512, right where the first ended, so the size becomes 1024.
        this._sut.Write(this._ptr, (uint)this._buffer.Length, (ulong)this._buffer.Length);

        Assert.That(this._sut.Size, Is.EqualTo((ulong)this._buffer.Length * 2));
    }

    [Test]
    public void CtorWithInitialExtent_ReflectsSize()
    {
        var initial = new BinaryExtent(offset: 512, size: 256);

        var sut = new SingleExtentDataSource(this._mockSrc, initial);

        // The size is the extent's length, 256, not its end at 512 + 256 = 768.
        Assert.That(sut.Size, Is.EqualTo(256UL));
    }

    // ---------------------------------------------------------------
    // Test fixture state
    // ---------------------------------------------------------------
    private ByteBufferDataSource _mockSrc;
    private SingleExtentDataSource _sut;
    private byte[] _buffer;
    /// <summary>
    /// Holds the HGlobal block allocated in SetUp and released in TearDown.
    /// </summary>
    private nint _ptr;
}
