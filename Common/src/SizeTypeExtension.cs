/*
 * Maps SizeType values to localized display names and to byte multipliers, and defines the
 * exceptions used when access to a cluster-addressed or byte-addressed space fails.
 * GetSizeTypeByString reverses GetString by comparing a string with each value's localized name,
 * so it works only when Str resolves names the same way as when the string was produced. The
 * SpaceException.AssertParameters overloads check a requested range against the space size, and
 * optionally a destination Segment's capacity, before a transfer. A range error throws
 * SpaceAccessViolationException, while a buffer that is too small throws a plain SpaceException.
 */
using System;
using System.Windows;

namespace Common
{
    public static class SizeTypeExtension
    {
        /// <summary>
        /// The name comes from Str.Get, which returns the key itself when no WPF application runs,
        /// so KBytes then yields "KBytes".
        /// </summary>
        public static string GetString(this SizeType type)
        {
            switch (type)
            {
                case SizeType.Bytes: return Str.Get("Bytes");
                case SizeType.KBytes: return Str.Get("KBytes");
                case SizeType.MBytes: return Str.Get("MBytes");
                case SizeType.GBytes: return Str.Get("GBytes");
                default:
                    throw new NotSupportedException($"Size type {type} is not implemented.");
            }
        }

        public static SizeType GetSizeTypeByString(string str)
        {
            // Enum.GetValues returns values in order of their underlying numbers, so if two values
            // share a localized name the lower one wins; a string that matches none throws
            // NotImplementedException.
            var values = (SizeType[])Enum.GetValues(typeof(SizeType));
            foreach (var value in values)
            {
                if (str == value.GetString())
                {
                    return value;
                }
            }
            throw new NotImplementedException(str);
        }

        /// <summary>
        /// Decimal multipliers use powers of 1000, so 5 MBytes is 5 × 1,000,000 = 5,000,000 bytes;
        /// the GBytes value comes from CommonConstants.
        /// </summary>
        public static long GetDecimalMultiplier(this SizeType type)
        {
            switch (type)
            {
                case SizeType.Bytes: return 1;
                case SizeType.KBytes: return 1000;
                case SizeType.MBytes: return 1000000;
                case SizeType.GBytes: return CommonConstants.BYTES_IN_GB;
                default:
                    throw new NotSupportedException($"Size type {type} is not implemented.");
            }
        }

        /// <summary>
        /// Binary multipliers use powers of 1024, so 5 KBytes is 5 × 1024 = 5120 bytes; the MBytes
        /// and GBytes values come from CommonConstants.
        /// </summary>
        public static long GetBinaryMultiplier(this SizeType type)
        {
            switch (type)
            {
                case SizeType.Bytes: return 1;
                case SizeType.KBytes: return 1024;
                case SizeType.MBytes: return CommonConstants.BYTES_IN_MiB;
                case SizeType.GBytes: return CommonConstants.BYTES_IN_GiB;
                default:
                    throw new NotSupportedException($"Size type {type} is not implemented.");
            }
        }

    }

    public class SpaceAccessViolationException : SpaceException
    {
        /// <summary>
        /// The second number in the message is a length, not an end address: address 10 with
        /// bulkSize 4 on a space of 12 prints "access of [10, 4] on space with size 12".
        /// </summary>
        public SpaceAccessViolationException(UInt64 address, UInt32 bulkSize, UInt64 spaceSize)
            : base(string.Format("Space access error: access of [{0}, {1}] on space with size {2}", address, bulkSize, spaceSize)) { }
    }

    public class SpaceException : Exception
    {
        public SpaceException(string message)
            : base(message) { }
        public SpaceException(string message, Exception innerException)
            : base(message, innerException) { }

        public static void AssertParameters(IClusterSpace space, UInt64 startCuster, UInt32 clusterCount)
        {
            // A range may end exactly at the space's end: with ClusterCount 100, start 98 with
            // count 2 gives 100 and passes, while count 3 gives 101 and throws.
            if (startCuster + clusterCount > space.ClusterCount)
            {
                throw new SpaceAccessViolationException(startCuster, clusterCount, space.ClusterCount);
            }
        }

        public static void AssertParameters(IClusterSpace space, UInt64 startCuster, UInt32 clusterCount, Segment destination)
        {
            if (startCuster + clusterCount > space.ClusterCount)
            {
                throw new SpaceAccessViolationException(startCuster, clusterCount, space.ClusterCount);
            }
            // The buffer must hold every requested cluster in full, so 4 clusters of 512 bytes
            // need a Segment of at least 2048 bytes.
            if (destination.Size < clusterCount * space.ClusterSize)
            {
                throw new SpaceException("Invalid destination buffer");
            }
        }

        /// <summary>
        /// Byte-addressed variant, where count is a byte count checked against both the space's
        /// Size and the buffer's Size.
        /// </summary>
        public static void AssertParameters(ILinearSpace space, UInt64 startPos, UInt32 count, Segment destination)
        {
            if (startPos + count > space.Size)
            {
                throw new SpaceAccessViolationException(startPos, count, space.Size);
            }

            if (destination.Size < count)
            {
                throw new SpaceException("Invalid destination buffer");
            }
        }
    }

    public class SpaceIOException : SpaceException, IAddressed
    {
        /// <summary>
        /// The error code appears only in the message text; only Address and Size are kept as
        /// properties for IAddressed.
        /// </summary>
        public SpaceIOException(UInt64 address, UInt32 size, int code)
            : base("Space IO error at [" + address.ToString() + "; " + size.ToString() + "]. Code=" + code.ToString())
        {
            Address = address;
            Size = size;
        }

        public SpaceIOException(UInt64 address, UInt32 size, int code, Exception innerException)
            : base("Space IO error at [" + address.ToString() + "; " + size.ToString() + "]. Code=" + code.ToString(), innerException)
        {
            Address = address;
            Size = size;
        }

        public UInt64 Address { get; set; }
        public UInt32 Size { get; set; }
    }
}
