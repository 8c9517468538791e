/*
 * Exception thrown on NTFS errors such as mismatched compression units or failed decompression.
 */
using System;

namespace NetFSTools.NTFS
{
    public class NTFSException : Exception
    {
        /// <summary>
        /// Only takes a message, so no inner exception is kept.
        /// </summary>
        public NTFSException(string message) : base(message)
        {
        }
    }
}
