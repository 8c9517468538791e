using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;
using System;
using System.Runtime.InteropServices;
using NetFSTools.HFS.DataStructures;

namespace NetFSTools.HFS
{
    /// <summary>
    ///     Класс представляет файл аллокации - хранилище битов, отмечающих, какие блоки заняты, а какие свободны
    /// </summary>
    public class HfsBitmap : IFileSystemBitmap
    {
        /// <summary>
        ///     Создать объект файла аллокации HFS+
        /// </summary>
        /// <param name="allocationFileSpace">Пространство, страницы которого считываются по принципу "запись-за-записью"</param>
        public HfsBitmap(Common.IClusterSpace allocationFileSpace)
        {
            __Space = allocationFileSpace
				?? throw new ArgumentNullException(
					"HFSBitmap c-tor. allocationFileSpace is null.");
        }

		/// <summary>
		///     Считывает данные файла аллокации из файла
		/// </summary>
		/// <param name="startPos">Позиция (в байтах) чтения относительно начала файла аллокации</param>
		/// <param name="byteCount">Количество считываемых байтов данных</param>
		/// <param name="destination">Буфер для записи считываемых данных</param>
		public void ReadData(ulong startPos, uint byteCount, Common.Segment destination)
		{
			var buffer = new Common.Segment(__Space.ClusterSize);
			for (ulong i = 0, storageByteOffset = startPos; i < byteCount; i++)
			{
				// Reloads a cluster on the first byte and whenever the source offset
				// crosses a cluster boundary, so each cluster is read once.
				if (i == 0 || storageByteOffset % __Space.ClusterSize == 0)
					__Space.ReadClusters(storageByteOffset / __Space.ClusterSize, 1, buffer);

				var index = (int)(storageByteOffset % __Space.ClusterSize);
				// Bits are mirrored so the most significant bit of the stored byte becomes bit 0
				// of the output byte.
				var reversed = ReverseByteBits(Marshal.ReadByte(buffer.Data, index));

				Marshal.WriteByte(destination.Data, (int) i, reversed);
				storageByteOffset++;
			}
		}

		/// <summary>
		/// Reverses bit order in three swap steps: nibbles, then pairs, then single bits; for
		/// example 0x01 becomes 0x80.
		/// </summary>
		private static byte ReverseByteBits(byte b)
		{
			var bytes = (b >> 4) | ((b & 0x0f) << 4);
			bytes = ((bytes & 0xcc) >> 2) | ((bytes & 0x33) << 2);
			bytes = ((bytes & 0xaa) >> 1) | ((bytes & 0x55) << 1);

			return (byte)bytes;
		}

		/// <summary>
		///     Количество байтов страницы
		/// </summary>
		public uint ClusterSize
		{
			get { return __Space.ClusterSize; }
		}

		/// <summary>
		///     Размер файла в файловой системе (в байтах)
		/// </summary>
		public ulong Size
		{
			get { return __Space.ClusterCount * __Space.ClusterSize; }
		}

		private readonly Common.IClusterSpace __Space;
    }
}
