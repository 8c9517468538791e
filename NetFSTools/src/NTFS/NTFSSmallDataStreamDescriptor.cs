using Common;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Stream whose whole content is held in one in-memory segment; its size is that segment's
    /// size.
    /// </summary>
    public class NTFSSmallDataStreamDescriptor : NTFSDataStreamDescriptor
    {
        /// <summary>
        /// The segment for this small stream
        /// </summary>
        private readonly Segment __Segment;


        /// <summary>
        /// Creates a new instace of this small datastream
        /// </summary>        
        /// <param name="name"></param>
        /// <param name="seg"></param>
        /// <param name="cloneSegment"></param>
        public NTFSSmallDataStreamDescriptor(string name, Segment seg, bool cloneSegment) : base(name)
        {
            // Without cloning, the descriptor shares the caller's segment, so later changes to it
            // show through Segment and Size.
            if (cloneSegment)
                __Segment = (Segment)seg.Clone();
            else
                __Segment = seg;
        }


        /// <summary>
        /// Access to segment
        /// </summary>
        public Segment Segment
        {
            get
            {
                return __Segment;
            }
        }


        /// <summary>
        /// Size of this data stream
        /// </summary>
        public override ulong Size
        {
            get
            {
                return __Segment.Size;
            }
        }
    }
}
