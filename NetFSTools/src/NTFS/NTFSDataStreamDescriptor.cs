using System;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// This is the parent common description of a data stream.
    /// </summary>
    public abstract class NTFSDataStreamDescriptor
    {
        /// <summary>
        /// Name of this datastream
        /// </summary>
        private string __Name;


        /// <summary>
        /// Size of the datastream
        /// </summary>
        public abstract UInt64 Size
        {
            get;
        }


        /// <summary>
        /// The parameterless form gives an empty name, not null.
        /// </summary>
        public NTFSDataStreamDescriptor()
        {
            __Name = "";
        }


        /// <summary>
        /// Constructs an instance of this descriptor
        /// </summary>
        /// <param name="aName">The name</param>
        public NTFSDataStreamDescriptor(string aName)
        {
            __Name = aName;
        }


        /// <summary>
        /// Name of this datastream
        /// </summary>
        public string Name
        {
            get
            {
                return __Name;
            }
        }
    }
}
