using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NetFSTools.Tests
{
    /// <summary>
    /// Builds a small HFS+ (or HFSX) volume from bytes, as TN1150 lays it out: 48 blocks of 4096 bytes;
    /// block 1 the allocation bitmap, blocks 2-3 the extents overflow tree (header node, one leaf),
    /// blocks 4-7 the catalog (header node, one index node over two leaf nodes). The root holds a.txt,
    /// big.bin (two extents), frag.bin (ten one-block extents, the last two in the extents overflow
    /// tree) and the folder sub with inner.txt. Debian serves no mkfs.hfsplus. With twoLeafExtents the
    /// extents overflow tree is an index node over two leaves (the second in blocks 36-37): the first
    /// holds a bad-block record and frag.bin's, the second starts with a later file's resource fork.
    /// </summary>
    internal static class HfsImage
    {
        public const int BlockSize = 4096, NodeSize = 4096, Blocks = 48;
        public const string VolumeName = "HfsVol";
        public const uint SubID = 18;
        public static readonly DateTime Created = new DateTime(2021, 3, 4, 5, 6, 7);
        public static readonly DateTime Modified = new DateTime(2022, 8, 9, 10, 11, 12);
        public static readonly byte[] Small = Encoding.ASCII.GetBytes("Hello, HFS+!\n");
        public static readonly byte[] Inner = Encoding.ASCII.GetBytes("inner file\n");
        public static readonly byte[] Big = Enumerable.Range(0, 4 * BlockSize + 100).Select(i => (byte)(i * 7 + i / 4096)).ToArray();
        public static readonly byte[] Fragmented = Enumerable.Range(0, 10 * BlockSize - 50).Select(i => (byte)(i * 13 + i / 4096)).ToArray();
        private static readonly (uint, uint)[] FragmentedExtents = Enumerable.Range(0, 10).Select(i => ((uint)(16 + 2 * i), 1u)).ToArray();

        private static readonly uint CreatedDate = HfsDate(Created), ModifiedDate = HfsDate(Modified);

        public static uint HfsDate(DateTime time) => (uint)(time - new DateTime(1904, 1, 1)).TotalSeconds;

        public static byte[] Build(bool hfsx = false, bool twoLeafExtents = false)
        {
            var image = new byte[Blocks * BlockSize];
            // Used blocks: 0-15, frag.bin's and the last, which holds the alternate volume header.
            var used = Enumerable.Range(0, 16).Concat(FragmentedExtents.Select(extent => (int)extent.Item1)).Concat(new[] { Blocks - 1 }).ToList();
            used.ForEach(block => image[BlockSize + block / 8] |= (byte)(0x80 >> (block % 8)));

            var header = new byte[512];
            Put(header, 0, hfsx ? 0x4858u : 0x482Bu, 2);
            Put(header, 2, hfsx ? 5u : 4u, 2);
            Put(header, 4, 0x100, 4);                 // unmounted cleanly
            Put(header, 8, 0x31302E30, 4);            // last mounted by "10.0"
            Put(header, 16, CreatedDate, 4);
            Put(header, 20, ModifiedDate, 4);
            Put(header, 32, 4, 4);
            Put(header, 36, 1, 4);
            Put(header, 40, BlockSize, 4);
            Put(header, 44, Blocks, 4);
            Put(header, 48, (ulong)(Blocks - used.Count), 4);
            Put(header, 64, 21, 4);
            Fork(header, 112, BlockSize, (1, 1));
            if (twoLeafExtents)
                Fork(header, 192, 4 * NodeSize, (2, 2), (36, 2));
            else
                Fork(header, 192, 2 * NodeSize, (2, 2));
            Fork(header, 272, 4 * NodeSize, (4, 4));
            header.CopyTo(image, 1024);
            header.CopyTo(image, image.Length - 1024);

            // Extents overflow tree: node 0 header, node 1 the leaf with frag.bin's data fork extents
            // from its block 8 on (key: forkType 0, fileID, startBlock).
            var overflow = new byte[64];
            Extents(overflow, 0, FragmentedExtents.Skip(8).ToArray());
            byte[] fragKey = Concat(Be(10, 2), Be(0, 2), Be(20, 4), Be(8, 4));
            if (!twoLeafExtents)
            {
                Node(image, 2 * BlockSize, 0, 0, 1, 0, HeaderRecord(1, 1, 1, 1, 1, 10, 2));
                Node(image, 3 * BlockSize, 0, 0, 0xFF, 1, Concat(fragKey, overflow));
            }
            else
            {
                // The bad-block file (ID 5) keeps its extents in this tree; file 21's resource fork key
                // sorts after every key of file 20.
                byte[] badBlocksKey = Concat(Be(10, 2), Be(0, 2), Be(5, 4), Be(0, 4)), laterKey = Concat(Be(10, 2), Be(0xFF00, 2), Be(21, 4), Be(0, 4));
                Node(image, 2 * BlockSize, 0, 0, 1, 0, HeaderRecord(2, 1, 3, 2, 3, 10, 2));
                Node(image, 3 * BlockSize, 0, 0, 0, 2, Concat(badBlocksKey, Be(2, 4)), Concat(laterKey, Be(3, 4)));
                Node(image, 36 * BlockSize, 3, 0, 0xFF, 1, Concat(badBlocksKey, Be(46, 4), Be(1, 4), new byte[56]), Concat(fragKey, overflow));
                Node(image, 37 * BlockSize, 0, 2, 0xFF, 1, Concat(laterKey, new byte[64]));
            }

            byte[][] records =
            {
                Concat(Key(1, VolumeName), Folder(2, 2)),
                Concat(Key(2, ""), Thread(3, 1, VolumeName)),
                Concat(Key(2, "a.txt"), File(16, Small.Length, (8, 1))),
                Concat(Key(2, "big.bin"), File(17, Big.Length, (9, 3), (13, 2))),
                Concat(Key(2, "frag.bin"), File(20, Fragmented.Length, FragmentedExtents.Take(8).ToArray())),
                Concat(Key(2, "sub"), Folder(SubID, 1)),
                Concat(Key(SubID, ""), Thread(3, 2, "sub")),
                Concat(Key(SubID, "inner.txt"), File(19, Inner.Length, (12, 1))),
            };
            // Catalog nodes: 0 header, 1 index (root), 2 and 3 leaves linked forward.
            int catalog = 4 * BlockSize;
            Node(image, catalog, 0, 0, 1, 0, HeaderRecord(2, 1, records.Length, 2, 4, 516, 6));
            Node(image, catalog + NodeSize, 0, 0, 0, 2, Concat(Key(1, VolumeName), Be(2, 4)), Concat(Key(2, "frag.bin"), Be(3, 4)));
            Node(image, catalog + 2 * NodeSize, 3, 0, 0xFF, 1, records.Take(4).ToArray());
            Node(image, catalog + 3 * NodeSize, 0, 2, 0xFF, 1, records.Skip(4).ToArray());

            Small.CopyTo(image, 8 * BlockSize);
            Inner.CopyTo(image, 12 * BlockSize);
            Array.Copy(Big, 0, image, 9 * BlockSize, 3 * BlockSize);
            Array.Copy(Big, 3 * BlockSize, image, 13 * BlockSize, Big.Length - 3 * BlockSize);
            for (int i = 0; i < FragmentedExtents.Length; i++)
                Array.Copy(Fragmented, i * BlockSize, image, FragmentedExtents[i].Item1 * BlockSize, Math.Min(BlockSize, Fragmented.Length - i * BlockSize));
            return image;
        }

        public static void Put(byte[] bytes, int at, ulong value, int length)
        {
            for (int i = length - 1; i >= 0; i--, value >>= 8)
                bytes[at + i] = (byte)value;
        }

        private static byte[] Be(ulong value, int length)
        {
            var bytes = new byte[length];
            Put(bytes, 0, value, length);
            return bytes;
        }

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

        private static byte[] Name(string name) => Concat(Be((ulong)name.Length, 2), Encoding.BigEndianUnicode.GetBytes(name));

        private static byte[] Key(uint parentID, string name) => Concat(Be(6 + 2 * (ulong)name.Length, 2), Be(parentID, 4), Name(name));

        private static void Fork(byte[] bytes, int at, long size, params (uint Start, uint Count)[] extents)
        {
            Put(bytes, at, (ulong)size, 8);
            Put(bytes, at + 12, (ulong)extents.Sum(extent => extent.Count), 4);
            Extents(bytes, at + 16, extents);
        }

        private static void Extents(byte[] bytes, int at, (uint Start, uint Count)[] extents)
        {
            for (int i = 0; i < extents.Length; i++)
            {
                Put(bytes, at + 8 * i, extents[i].Start, 4);
                Put(bytes, at + 4 + 8 * i, extents[i].Count, 4);
            }
        }

        /// <summary>Folder (type 1) and file (type 2) records share their first 88 bytes.</summary>
        private static byte[] CatalogRecord(int length, uint type, uint id, uint valence, ushort mode)
        {
            var record = new byte[length];
            Put(record, 0, type, 2);
            Put(record, 4, valence, 4);
            Put(record, 8, id, 4);
            Put(record, 12, CreatedDate, 4);
            Put(record, 16, ModifiedDate, 4);
            Put(record, 24, ModifiedDate, 4);
            Put(record, 42, mode, 2);
            return record;
        }

        private static byte[] Folder(uint id, uint valence) => CatalogRecord(88, 1, id, valence, 0x41ED);

        private static byte[] File(uint id, long size, params (uint, uint)[] extents)
        {
            byte[] record = CatalogRecord(248, 2, id, 0, 0x81A4);
            Fork(record, 88, size, extents);
            return record;
        }

        private static byte[] Thread(uint type, uint parentID, string name) => Concat(Be(type, 2), Be(0, 2), Be(parentID, 4), Name(name));

        private static byte[] HeaderRecord(ushort depth, uint root, int leafRecords, uint firstLeaf, uint lastLeaf, ushort maxKeyLength, uint attributes)
        {
            var record = new byte[106];
            Put(record, 0, depth, 2);
            Put(record, 2, root, 4);
            Put(record, 6, (ulong)leafRecords, 4);
            Put(record, 10, firstLeaf, 4);
            Put(record, 14, lastLeaf, 4);
            Put(record, 18, NodeSize, 2);
            Put(record, 20, maxKeyLength, 2);
            Put(record, 22, lastLeaf + 1, 4);
            Put(record, 36, attributes, 4);
            return record;
        }

        /// <summary>
        /// A node descriptor, the records from byte 14 on, and their offsets from the node's end
        /// backwards, the last one giving the start of free space.
        /// </summary>
        private static void Node(byte[] image, int at, uint fLink, uint bLink, byte kind, byte height, params byte[][] records)
        {
            Put(image, at, fLink, 4);
            Put(image, at + 4, bLink, 4);
            image[at + 8] = kind;
            image[at + 9] = height;
            Put(image, at + 10, (ulong)records.Length, 2);
            int offset = 14;
            for (int i = 0; i <= records.Length; i++)
            {
                Put(image, at + NodeSize - 2 * (i + 1), (ulong)offset, 2);
                if (i < records.Length)
                {
                    records[i].CopyTo(image, at + offset);
                    offset += records[i].Length;
                }
            }
        }
    }
}
