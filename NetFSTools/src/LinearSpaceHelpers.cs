/*
 * Lets a managed byte array serve as the destination of an ILinearSpace read by pinning it and
 * wrapping its address in a Segment for the length of the call.
 */
using Common;

namespace NetFSTools
{
  public static class LinearSpaceHelpers
  {
    public const ulong LINEAR_SIZE_NO_LIMIT = ulong.MaxValue;
    public static void ReadData(ILinearSpace space, ulong startPos, uint size, byte[] destination)
    {
      unsafe
      {
        // Taking &destination[0] pins the array, and an empty array throws
        // IndexOutOfRangeException here.
        fixed (byte* destinationPointer = &destination[0])
        {
          Segment target = new Segment(new System.IntPtr(destinationPointer), (uint)destination.Length, false);
          try
          {
            space.ReadData(startPos, size, target);
          }
          finally
          {
            // The finally block suppresses the wrapper's finalizer whether or not the read threw.
            System.GC.SuppressFinalize(target);
          }
        }
      }
    }
  }
}
