using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.BTRFS.Utils
{
  internal class LZO
  {
    [DllImport("liblzo2-2", EntryPoint = "lzo1x_decompress_safe", CallingConvention = CallingConvention.Cdecl)]
    private static extern int lzo1x_decompress_safe(IntPtr src, UIntPtr src_len, IntPtr dst, IntPtr dst_len, IntPtr wrkmem);

    /// <summary>
    /// Decompress src into dst
    /// </summary>
    /// <param name="src">Byte buffer compressed</param>
    /// <param name="srcLen">Byte source length</param>
    /// <param name="dst">Byte buffer decompressed</param>
    /// <param name="dstLen">Byte dest length</param>
    /// <returns>Size decompressed,0 if error</returns>
    public static int Decompress(Segment src, int srcLen, Segment dst, int dstLen)
    {
      // lzo_uint is as wide as a pointer.
      var dstLenPtr = Marshal.AllocHGlobal(IntPtr.Size); 
      // dst_len is in/out: capacity on entry, bytes written on return. No work memory is passed;
      // lzo1x decompression does not use it.
      try {
        Marshal.WriteIntPtr(dstLenPtr, (IntPtr)dstLen);
        int err = lzo1x_decompress_safe(src.Data, (UIntPtr)srcLen, dst.Data, dstLenPtr, IntPtr.Zero);
         
        // Zero is LZO's success code. Any error is reported as 0 bytes.
        if(err == 0) {
          return (int)Marshal.ReadIntPtr(dstLenPtr);
        } else {
          return 0;
        }
      }
      finally {
        // Freed in finally, so the native length cell is released even if the call throws.
        Marshal.FreeHGlobal(dstLenPtr);
      }
    }
  }

}
