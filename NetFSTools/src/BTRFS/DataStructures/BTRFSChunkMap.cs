using System;

namespace NetFSTools.BTRFS.DataStructures
{
  /* struct map_lookup {
    u64 type;
    int io_align;
    int io_width;
    int stripe_len;
    int sector_size;
    int num_stripes;
    int sub_stripes;
    struct btrfs_bio_stripe stripes[]; 
  };*/
  internal readonly struct BTRFSChunkMap
  {
    /// <summary>
    /// Logical is the chunk item's key offset. Physical holds one device offset per stripe.
    /// </summary>
    public readonly UInt64 Logical;
    public readonly UInt64 Length;
    public readonly UInt64 StripeLen;
    public readonly UInt64 Flags;
    public readonly UInt16 SubStripes;
    public readonly UInt16 NumStripes;
    public readonly UInt64[] Physical;

    /// <summary>
    /// An all-zero map with a null Physical means no chunk was found, and callers test Length != 0
    /// for that. Other fields are copied as given.
    /// </summary>
    public BTRFSChunkMap(UInt64 logical, UInt64 length, UInt64 stripeLen, UInt64 flags, UInt16 subStripes, UInt16 numStripes, UInt64[] physical)
    {
      Logical = logical;
      Length = length;
      StripeLen = stripeLen;
      Flags = flags;
      SubStripes = subStripes;
      NumStripes = numStripes;
      Physical = physical;
    }

  }
}
