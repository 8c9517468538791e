using System;
using System.Collections.Generic;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// A big data stream can be composed of one or more transport instances. Each transport appends new data into the data stream, or maybe only adds a new extent
    /// to existing data.
    /// </summary>
    public class NtfsBigDataStreamDescriptor : NTFSDataStreamDescriptor
    {
        /// <summary>
        /// All cluster extents. Built as needed, and thus null until it's built for the first time
        /// </summary>
        private ExtentList __ExtentList;


        /// <summary>
        /// Size of the stream
        /// </summary>
        private ulong __Size;
        

        /// <summary>
        /// All the transports (in insertion order)
        /// </summary>
        private readonly List<NtfsNonResidentTransport> __Transports = new List<NtfsNonResidentTransport>();


        /// <summary>
        /// Initialized data
        /// </summary>
        private ulong __InitializedSize;


        /// <summary>
        /// Is it compressed?
        /// </summary>
        private bool __IsCompressed = false;


        /// <summary>
        /// Compression unit
        /// </summary>
        private byte __CompressionUnit;
        



        /// <summary>
        /// Create a new Big data stream descriptor
        /// </summary>
        /// <param name="name"></param>
        public NtfsBigDataStreamDescriptor(string name) : base(name)
        {
        }


        /// <summary>
        /// Adds a new transports to this big datastream
        /// </summary>
        /// <param name="transport"></param>
        public void ExtendWithTransport(NtfsNonResidentTransport transport)
        {
            // Extend the extent list if it was already built...
            if(__ExtentList != null) 
                __ExtentList.Extend(transport.Extents);
            // Transports are kept in order so a later build of the extent list follows insertion
            // order.
            __Transports.Add(transport);

            // Change the size if needed...
            if (transport.DataSize > __Size)
                __Size = transport.DataSize;
        }


        /// <summary>
        /// Marks this block as compressed, and with a given compression unit (should be NOT ZERO!)
        /// </summary>
        /// <param name="compressionUnit"></param>
        /// <param name="initializedSize"></param>
        public void MarkAsCompressed(byte compressionUnit, UInt64 initializedSize)
        {
            // Marking again is allowed only with the same unit; a different unit throws, while a
            // repeat may still replace the initialized size.
            if (__IsCompressed)
            {
                if (__CompressionUnit != compressionUnit)
                    throw new NTFSException(Common.Str.Get("NTFSException_DifferentCompressionUnits"));
            }

            // A zero unit is rejected because NTFSCompressedSpace would then get one-cluster
            // blocks with a zero mask.
            if (compressionUnit == 0)
            {
                throw new NTFSException(Common.Str.Get("NTFSException_InvalidCompressionUnit"));
            }

            // These are set only after both checks pass, so a rejected call leaves earlier state
            // unchanged.
            __IsCompressed = true;
            __CompressionUnit = compressionUnit;
            __InitializedSize = initializedSize;
        }


        /// <summary>
        /// All extents
        /// </summary>
        public ExtentList ExtentList
        {
            // The list is built once and then cached; ExtendWithTransport keeps the cached list up
            // to date after that.
            get
            {
                // Already built
                if (__ExtentList != null)
                    return __ExtentList;

                // Build 
                __ExtentList = new ExtentList();
                foreach (NtfsNonResidentTransport tr in __Transports)
                {
                    // Extend with EVERY extent
                    __ExtentList.Extend(tr.Extents);
                }

                return __ExtentList;
            }
        }


        /// <summary>
        /// Size of this data stream
        /// </summary>
        public override ulong Size
        {
            get
            {
                return __Size;
            }
        }


        /// <summary>
        /// Initialized data
        /// </summary>
        public ulong InitializedSize
        {
            get
            {
                return __InitializedSize;
            }
        }


        /// <summary>
        /// Is it compressed
        /// </summary>
        public bool IsCompressed
        {
            get
            {
                return __IsCompressed;
            }
        }


        /// <summary>
        /// Compression unit
        /// </summary>
        public byte CompressionUnit
        {
            get
            {
                return __CompressionUnit;
            }
        }
    }
}
