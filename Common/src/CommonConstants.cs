/*
 * Shared limits and unit sizes; decimal GB/TB and binary MiB/GiB units are kept as separate
 * constants.
 */
namespace Common
{
	public static class CommonConstants
	{
		public const int WAIT_FOR_DRDY = 1000;

		public const int BYTES_PER_STANDARD_SECTOR     = 512;
		public const int BYTES_PER_SECTOR_4096         = 4096;
		public const int MAX_BLOCK_SIZE                = 4096;
		/// <summary>
		/// 512 × 4096 = 2,097,152 bytes.
		/// </summary>
		public const int MAX_BLOCK_SIZE_IN_BYTES       = BYTES_PER_STANDARD_SECTOR * MAX_BLOCK_SIZE;
		public const int MD5_CHECKSUM_LENGTH           = 16;
		public const int SHA1_CHECKSUM_LENGTH          = 20;
		public const int MAX_SEGMENT_HASH_COUNT        = 100000;
		public const int BYTES_IN_MiB                  = 1024 * 1024;
		public const int BYTES_IN_GiB                  = 1024 * BYTES_IN_MiB;
		/// <summary>
		/// 1000 * 1000 * 1000 is computed as int and fits; BYTES_IN_TB multiplies in long to reach
		/// 10^12.
		/// </summary>
		public const long BYTES_IN_GB                  = 1000 * 1000 * 1000;
		public const long BYTES_IN_TB                  = 1000 * BYTES_IN_GB;
		public const ulong MAX_ALLOWED_SECTOR_COUNT     = 1000UL * 1000 * 1000 * 1000;
	}
}
