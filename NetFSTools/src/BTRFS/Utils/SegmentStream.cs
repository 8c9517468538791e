/*
 * Presents a Segment's native memory as a seekable Stream of fixed length, so that compression
 * streams can read from segments and write into them. Position is the only state; reads and writes
 * both start there and stop at the segment's end.
 */
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.BTRFS.Utils
{
  internal class SegmentStream : Stream
  {
    private readonly Segment __Segment;

    public SegmentStream(Segment segment)
    {
      this.__Segment = segment;
    }

    public override bool CanRead => true;

    public override bool CanSeek => true;

    public override bool CanWrite => true;

    public override long Length => (Int64)this.__Segment.Size;

    public override long Position { get; set; }

    public long Remaining => this.Length - this.Position;

    public override void Flush()
    {

    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      // A read past the end shrinks to the bytes remaining. At the end it returns 0, which Stream
      // consumers take as the end of data.
      if (this.Remaining < count)
      {
        count = (Int32)this.Remaining;
      }

      if (count <= 0)
      {
        return 0;
      }

      for (Int32 i = 0; i < count; i++)
      {
        buffer[offset + i] = Marshal.ReadByte(this.__Segment.Data + (Int32)this.Position + i);
      }

      this.Position += count;
      return count;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      // Position is set with no bounds check, and reads and writes clamp against it.
      if (origin == SeekOrigin.Begin)
      {
        this.Position = offset;
      }
      else if (origin == SeekOrigin.Current)
      {
        this.Position += offset;
      }
      else if (origin == SeekOrigin.End)
      {
        this.Position = this.Length + offset;
      }
      return this.Position;
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      // Bytes beyond the segment's end are dropped, so a write never grows the segment.
      if (this.Remaining < count)
      {
        count = (Int32)this.Remaining;
      }

      Marshal.Copy(buffer, offset, this.__Segment.Data + (Int32)this.Position, count);
      this.Position += count;
    }
  }
}
