using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.HFS.DataStructures.Native;

namespace NetFSTools.HFS.Utils
{
    #region BigEndianMarshalerException
    /// <summary>
	/// BigEndianMarshaler Exception.
	/// </summary>
	public class BigEndianMarshalerException : Exception
    {
        /// <summary>
        /// Constructor of BigEndianMarshalerException class.
        /// </summary>
        /// <param name="message">exception description message</param>
        public BigEndianMarshalerException(string message) : base(message) { }
    }
    #endregion
    /// <summary>
    /// Helper class.
    /// We need to declare static method PtrToStructure for this class.
    /// Usage: BigEndianMarshaler.PtrToStructure(seg, typeof(structure), offset);
    /// </summary>
    public static partial class BigEndianMarshaler
    {
        /// <summary>
        /// Read big endian Int16 from memory.
        /// </summary>
        /// <param name="ptr">pointer to read from</param>
        /// <returns>read value</returns>
        public static short ReadInt16(IntPtr ptr)
        {
            // Overloads without an offset read at offset zero; all values are stored big-endian on
            // disk.
            return ReadInt16(ptr, 0);
        }

        /// <summary>
        /// Read big endian Int32 from memory.
        /// </summary>
        /// <param name="ptr">pointer to read from</param>
        /// <returns>read value</returns>
        public static int ReadInt32(IntPtr ptr)
        {
            return ReadInt32(ptr, 0);
        }

        /// <summary>
        /// Read big endian Int64 from memory.
        /// </summary>
        /// <param name="ptr">pointer to read from</param>
        /// <returns>read value</returns>
        public static long ReadInt64(IntPtr ptr)
        {
            return ReadInt64(ptr, 0);
        }

        /// <summary>
        /// Read big endian Int16 from memory.
        /// </summary>
        /// <param name="ptr">pointer to read from</param>
        /// <param name="offset">offset from pointer</param>
        /// <returns>read value</returns>
        public static short ReadInt16(IntPtr ptr, int offset)
        {
            // Marshal reads in host order, so the converter swaps the bytes into the big-endian
            // value.
            return BigEndianConverter.GetInt16(Marshal.ReadInt16(ptr, offset));
        }

        /// <summary>
        /// Read big endian Int32 from memory.
        /// </summary>
        /// <param name="ptr">pointer to read from</param>
        /// <param name="offset">offset from pointer</param>
        /// <returns>read value</returns>
        public static int ReadInt32(IntPtr ptr, int offset)
        {
            return BigEndianConverter.GetInt32(Marshal.ReadInt32(ptr, offset));
        }

        /// <summary>
        /// Read big endian Int64 from memory.
        /// </summary>
        /// <param name="ptr">pointer to read from</param>
        /// <param name="offset">offset from pointer</param>
        /// <returns>read value</returns>
        public static long ReadInt64(IntPtr ptr, int offset)
        {
            return BigEndianConverter.GetInt64(Marshal.ReadInt64(ptr, offset));
        }

        /// <summary>
        /// Size of key structure.
        /// </summary>
        /// <param name="structure">key structure</param>
        /// <returns>key size</returns>
        public static int SizeOf(object structure)
        {
            // Every failure, including a missing keyLength field, is reported as
            // BigEndianMarshalerException.
            try
            {
                // This structure must be treated specially
                if (structure is HFSPlusExtentKey)
                    return 12;

                // This structure must be treated specially
                if (structure is HFSExtentKey)
                    return 8;

                // Other keys expose a keyLength field, which excludes the length field itself.
                ushort keyLength = Convert.ToUInt16(structure.GetType().GetField("keyLength").GetValue(structure));
                // Two bytes are added for the 16-bit length field.
                int fullLength = keyLength + 2;
                // Catalog keys drop one byte when keyLength is odd. For example, keyLength 7 gives
                // 8 rather than 9, while keyLength 6 gives 8.
                if (structure is HFSCatalogKey)
                    fullLength -= (keyLength % 2 == 0) ? 0 : 1;

                return fullLength;
            }
            catch
            {
                // The original exception is discarded; only this message reaches the caller.
                throw new BigEndianMarshalerException("BigEndianMarshaler.SizeOf method failed.");
            }
        }

        /// <summary>
        /// Reads a big endian structure from a Segment.
        /// </summary>
        /// <param name="seg">segment with big endian structure</param>
        /// <param name="structureType">output structure type</param>
        /// <param name="offset">offset in segment</param>
        /// <returns>output structure</returns>
        public static object PtrToStructure(Segment seg, Type structureType, int offset = 0)
        {
            // The offset is copied so the ref overload can advance it without changing the
            // caller's value.
            try
            {
                int byteOffset = offset;
                return PtrToStructure(seg, structureType, ref byteOffset);
            }
            catch
            {
                // Any failure while reading a structure, including a read past the segment end,
                // ends up here with a generic message.
                throw new BigEndianMarshalerException("O-o-o-ps. There is some trouble with a BigEndianMarshaler.");
            }
        }

        /// <summary>
        /// Compares metadata tokens of FieldInfo elements.
        /// </summary>
        private static System.Comparison<System.Reflection.FieldInfo> fieldOrderComparison = CompareMetadataTokens;

        /// <summary>
        /// Orders fields by metadata token, which follows declaration order in the type, so fields
        /// are read in the sequence they occupy on disk.
        /// </summary>
        private static int CompareMetadataTokens(System.Reflection.FieldInfo first, System.Reflection.FieldInfo second)
        {
            return first.MetadataToken.CompareTo(second.MetadataToken);
        }
    }
}
