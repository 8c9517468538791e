using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.BTRFS.DataStructures
{
  /* struct btrfs_chunk {
    /* size of this chunk in bytes 
    __le64 length;
    /* objectid of the root referencing this chunk 
    __le64 owner;
    __le64 stripe_len;
    __le64 type;
    /* optimal io alignment for this chunk 
    __le32 io_align;
    /* optimal io width for this chunk 
    __le32 io_width;
    /* minimal io size for this chunk 
    __le32 sector_size;
    /* 2^16 stripes is quite a lot, a second limit is the size of a single
     * item in the btree
    __le16 num_stripes;
    /* sub stripes only matter for raid10 
    __le16 sub_stripes;
    struct btrfs_stripe stripe[];
    /* additional stripes go here 
  } __attribute__ ((__packed__)); */

  internal readonly struct BTRFSChunk
  {
    /// <summary>
    /// Fields follow the packed on-disk order. The fixed part is 48 bytes and the stripe records
    /// follow it.
    /// </summary>
    public readonly UInt64 Length;
    public readonly UInt64 Owner;
    public readonly UInt64 StripeLen;
    public readonly UInt64 Type;
    public readonly UInt32 IoAlign;
    public readonly UInt32 IoWidth;
    public readonly UInt32 SectorSize;
    public readonly UInt16 NumStripes;
    public readonly UInt16 SubStripes;
    public readonly BTRFSStripe[] Stripes;

    public const Int32 SIZE = 48;

    public BTRFSChunk(Segment data)
    {
      // First check: the fixed part must fit before NumStripes can be read.
      if (data.Size < (UInt64)SIZE)
      {
        throw new PartitionException("Invalid chunk item");
      }

      this.Length = (UInt64)Marshal.ReadInt64(data.Data);
      this.Owner = (UInt64)Marshal.ReadInt64(data.Data + 8);
      this.StripeLen = (UInt64)Marshal.ReadInt64(data.Data + 16);
      this.Type = (UInt64)Marshal.ReadInt64(data.Data + 24);
      this.IoWidth = (UInt32)Marshal.ReadInt32(data.Data + 36);
      this.IoAlign = (UInt32)Marshal.ReadInt32(data.Data + 32);
      this.SectorSize = (UInt32)Marshal.ReadInt32(data.Data + 40);
      this.NumStripes = (UInt16)Marshal.ReadInt16(data.Data + 44);
      this.SubStripes = (UInt16)Marshal.ReadInt16(data.Data + 46);

      // Second check: once NumStripes is known, every stripe record must also lie inside the
      // segment. The multiplication is done in UInt64.
      if (data.Size < (UInt64)SIZE + (UInt64)this.NumStripes * (UInt64)BTRFSStripe.SIZE)
      {
        throw new PartitionException("Invalid chunk item");
      }

      // With zero stripes the array is empty and Size is 48.
      this.Stripes = new BTRFSStripe[this.NumStripes];
      for (Int32 i = 0; i < this.NumStripes; i++)
      {
        this.Stripes[i] = Marshal.PtrToStructure<BTRFSStripe>(data.Data + SIZE + i * BTRFSStripe.SIZE);
      }

    }

    /// <summary>
    /// Bytes this item occupies, used to advance through the system chunk array.
    /// </summary>
    public Int32 Size => SIZE + this.Stripes.Length * BTRFSStripe.SIZE;

  }
}
