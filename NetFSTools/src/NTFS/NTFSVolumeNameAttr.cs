using System;
using Common;
using System.Runtime.InteropServices;


namespace NetFSTools.NTFS
    {
    /// <summary>
    /// $VOLUME_NAME attribute class.
    /// </summary>
    /// <remarks>
    /// This attribute is returned when enumerating NTFS directory contents.
    /// </remarks>
    public class NTFSVolumeNameAttr:IFileNameInfo,IFileAttributes
        {
        /// <summary>
        /// Constructs a new volume name (label) entry.
        /// </summary>
        /// <param name="segment">Segment that contains volume name.</param>
        /// <param name="offset">File name attribute resident data start in segment.</param>
        /// <param name="attributeSize">File name size in bytes.</param>
        public NTFSVolumeNameAttr(Segment segment,uint offset,uint attributeSize)
            {
            __Segment=segment;
            
            // The length is in bytes, while the string length is counted in UTF-16 characters.
            __Length=attributeSize;

            __Offset=offset;


            }






        /// <summary>
        /// Gets file/directory name readed from NTFS.
        /// </summary>
        public string FileName
            {
            get
                {
                // Bytes are halved into UTF-16 characters, so 10 bytes give 5 characters; with an
                // odd length the last byte is dropped.
                return Marshal.PtrToStringUni(__Segment.Data+(int)__Offset,(int)__Length/2);
                }
            }

        private readonly Segment __Segment;
        private readonly uint __Offset;





        /// <summary>
        /// Length of the attribute value (the volume name) in bytes.
        /// </summary>
        uint __Length;

        #region IFileNameInfo implementation

        /// <summary>
        /// Gets file/folder last access date/time.
        /// </summary>
        /// <remarks>
        /// Not here.
        /// </remarks>
        public DateTime AccessTime { get; }

        /// <summary>
        /// Gets file attributes.        
        /// </summary>
        public FileAttributes Attributes { get; }

        /// <summary>
        /// Gets file/folder creation date/time.
        /// </summary>
        /// <remarks>
        /// Not here.
        /// </remarks>
        public DateTime CreateTime { get; }




        /// <summary>
        /// Gets whether this entry is an alias or not.
        /// </summary>
        /// <remarks>
        /// Not here.
        /// </remarks>
        public bool IsAlias { get; }

        /// <summary>
        /// Gets whether the entry describes a folder.
        /// </summary>
        public bool IsDirectory { get; }

        /// <summary>
        /// Gets file/dir modify date/time.
        /// </summary>
        public DateTime ModifyTime { get; }


        /// <summary>
        /// Gets file/directory size.
        /// </summary>
        public ulong FileSize { get; }





        /// <summary>
        /// Gets FST specific descriptor.
        /// </summary>
        public object Descriptor { get; }
        #endregion





        }
    }
