using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Common;
using NetFSTools.BTRFS;
using NetFSTools.Space;
using NUnit.Framework;
using ZstdSharp;

namespace NetFSTools.Tests
{
    /// <summary>
    /// A Btrfs image made with mkfs.btrfs --rootdir from a folder the fixture fills (btrfs-progs).
    /// mkfs.btrfs 6.2 writes no compressed extents, so the fixture compresses three files' extents
    /// itself (zlib, LZO through liblzo2-2, zstd) and marks their extent items as btrfs does; node and
    /// data checksums are left as they were (the reader checks none).
    /// </summary>
    [TestFixture]
    public class BTRFSTests
    {
        private const string Label = "BtrfsTestVol";
        private static readonly DateTime FileTime = new DateTime(2022, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        private const int ManyFiles = 300;

        private string __Folder, __Image;
        private readonly Dictionary<string, byte[]> __Files = new Dictionary<string, byte[]>();

        [OneTimeSetUp]
        public void MakeImage()
        {
            __Folder = Path.Combine(Path.GetTempPath(), "netfstools-btrfs-" + Guid.NewGuid());
            string content = Path.Combine(__Folder, "content");
            Directory.CreateDirectory(Path.Combine(content, "sub"));
            Directory.CreateDirectory(Path.Combine(content, "many"));

            var random = new Random(15);
            byte[] big = new byte[300000];
            random.NextBytes(big);
            string text = string.Concat(Enumerable.Range(0, 1500).Select(i => $"line {i} of a text that compresses\n"));
            __Files["small.txt"] = System.Text.Encoding.ASCII.GetBytes("Hello, btrfs!\n");
            __Files["big.bin"] = big;
            __Files["sub/inner.txt"] = System.Text.Encoding.ASCII.GetBytes("inner file\n");
            __Files["hole.bin"] = System.Text.Encoding.ASCII.GetBytes("data before a hole\n").Concat(new byte[20000]).ToArray();
            __Files["front.bin"] = new byte[4096].Concat(System.Text.Encoding.ASCII.GetBytes("data after a hole\n")).ToArray();
            foreach (string name in new[] { "zlib.txt", "lzo.txt", "zstd.txt" })
                __Files[name] = System.Text.Encoding.ASCII.GetBytes(name + "\n" + text);
            // Enough entries that the file tree has more than one leaf.
            for (int i = 0; i < ManyFiles; i++)
                __Files[$"many/file{i:D3}"] = System.Text.Encoding.ASCII.GetBytes($"file {i}\n");
            foreach (var file in __Files)
            {
                File.WriteAllBytes(Path.Combine(content, file.Key), file.Value);
                File.SetLastWriteTimeUtc(Path.Combine(content, file.Key), FileTime);
            }
            Directory.SetLastWriteTimeUtc(Path.Combine(content, "sub"), FileTime);

            __Image = Path.Combine(__Folder, "btrfs.img");
            TestTools.MakeImage(__Image, 16 << 20, "mkfs.btrfs", TestTools.Quoted(new[] { "-q", "-L", Label, "--rootdir", content }), "btrfs-progs");

            string fsTree = Run("btrfs", "inspect-internal", "dump-tree", "-t", "5", __Image);
            CompressExtent(fsTree, "zlib.txt", 1, Zlib);
            CompressExtent(fsTree, "lzo.txt", 2, Lzo);
            CompressExtent(fsTree, "zstd.txt", 3, data => new Compressor().Wrap(data).ToArray());
            // mkfs.btrfs writes a sparse file's holes as data, so hole.bin's extent is cut to its first
            // 4 KiB (num_bytes, offset 45): the rest is a hole without an extent item, as with no-holes.
            // front.bin's extent is cut to its second 4 KiB (key offset, offset 37 and num_bytes 45 all
            // 4096): the file begins with a hole, the extent following its INODE_REF.
            var front = FindExtent(fsTree, "front.bin");
            byte[] four = BitConverter.GetBytes(4096ul);
            using (var image = File.Open(__Image, FileMode.Open))
            {
                PatchExtentItem(image, FindExtent(fsTree, "hole.bin"), 45, four);
                PatchExtentItem(image, front, 37, four);
                PatchExtentItem(image, front, 45, four);
                foreach (long node in Physical(front.Leaf))
                {
                    image.Seek(node + 101 + 25 * front.Slot + 9, SeekOrigin.Begin);
                    image.Write(four, 0, four.Length);
                }
            }
        }

        [OneTimeTearDown]
        public void RemoveImage() => Directory.Delete(__Folder, true);

        private static string Run(string tool, params string[] args) => TestTools.Run(tool, TestTools.Quoted(args), "btrfs-progs");

        /// <summary>
        /// The physical offsets of a logical address in the image, one per mirror.
        /// </summary>
        private long[] Physical(ulong logical) =>
            Regex.Matches(Run("btrfs-map-logical", "-l", logical.ToString(), __Image), @"physical (\d+)")
                .Cast<Match>().Select(m => long.Parse(m.Groups[1].Value)).ToArray();

        /// <summary>
        /// Where a file's extent item for offset 0 is (its leaf's logical address and its offset there),
        /// the extent's logical address and its size, and the item's slot in the leaf.
        /// </summary>
        private static (ulong Leaf, int ItemOffset, ulong DiskBytenr, int RamBytes, int Slot) FindExtent(string fsTree, string name)
        {
            string ino = Regex.Match(fsTree, @"location key \((\d+) INODE_ITEM 0\) type FILE\s+transid \d+ data_len \d+ name_len \d+\s+name: " + Regex.Escape(name) + "\n").Groups[1].Value;
            Match item = Regex.Match(fsTree, @"leaf (\d+) items(?:(?!\nleaf \d+ items)[\s\S])*?item (\d+) key \(" + ino + @" EXTENT_DATA 0\) itemoff (\d+)[\s\S]*?disk byte (\d+) nr \d+\s+extent data offset 0 nr \d+ ram (\d+)");
            Assert.IsTrue(item.Success, name);
            return (ulong.Parse(item.Groups[1].Value), int.Parse(item.Groups[3].Value), ulong.Parse(item.Groups[4].Value), int.Parse(item.Groups[5].Value), int.Parse(item.Groups[2].Value));
        }

        /// <summary>
        /// Writes bytes at a field's offset of a struct btrfs_file_extent_item, in each copy of its leaf.
        /// </summary>
        private void PatchExtentItem(Stream image, (ulong Leaf, int ItemOffset, ulong, int, int) item, int field, byte[] bytes)
        {
            foreach (long node in Physical(item.Leaf))
            {
                image.Seek(node + 101 + item.ItemOffset + field, SeekOrigin.Begin);
                image.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Writes the compressed form of a file's only extent over its data and sets the extent item's
        /// compression (offset 16) and on-disk size (offset 29), as btrfs stores a compressed extent.
        /// </summary>
        private void CompressExtent(string fsTree, string name, byte compression, Func<byte[], byte[]> compress)
        {
            var extent = FindExtent(fsTree, name);
            byte[] data = new byte[extent.RamBytes];
            Array.Copy(__Files[name], data, __Files[name].Length);
            byte[] compressed = compress(data);
            int diskBytes = (compressed.Length + 4095) / 4096 * 4096;
            Assert.Less(diskBytes, extent.RamBytes, name);

            using var image = File.Open(__Image, FileMode.Open);
            image.Seek(Physical(extent.DiskBytenr).Single(), SeekOrigin.Begin);
            image.Write(compressed.Concat(new byte[diskBytes - compressed.Length]).ToArray(), 0, diskBytes);
            PatchExtentItem(image, extent, 16, new[] { compression });
            PatchExtentItem(image, extent, 29, BitConverter.GetBytes((ulong)diskBytes));
        }

        private static byte[] Zlib(byte[] data)
        {
            var output = new MemoryStream();
            output.Write(new byte[] { 0x78, 0x9C }, 0, 2);
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte value in data)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            output.Write(BitConverter.GetBytes(b << 16 | a).Reverse().ToArray(), 0, 4);
            return output.ToArray();
        }

        [DllImport("liblzo2.so.2")]
        private static extern int lzo1x_1_compress(byte[] src, UIntPtr srcLen, byte[] dst, ref UIntPtr dstLen, byte[] wrkmem);

        /// <summary>
        /// Btrfs' LZO layout: the total length, then per 4 KiB of data its compressed length and bytes;
        /// a length never straddles a 4 KiB boundary of the compressed stream.
        /// </summary>
        private static byte[] Lzo(byte[] data)
        {
            var output = new List<byte>(new byte[4]);
            byte[] workMemory = new byte[16384 * 8];
            for (int offset = 0; offset < data.Length; offset += 4096)
            {
                byte[] page = data.Skip(offset).Take(4096).ToArray();
                byte[] compressed = new byte[page.Length + page.Length / 16 + 64 + 3];
                UIntPtr length = (UIntPtr)compressed.Length;
                Assert.AreEqual(0, lzo1x_1_compress(page, (UIntPtr)page.Length, compressed, ref length, workMemory));
                if (4096 - output.Count % 4096 < 4)
                    output.AddRange(new byte[4096 - output.Count % 4096]);
                output.AddRange(BitConverter.GetBytes((uint)length));
                output.AddRange(compressed.Take((int)length));
            }
            byte[] result = output.ToArray();
            BitConverter.GetBytes(result.Length).CopyTo(result, 0);
            return result;
        }

        [Test]
        public void MountsWithLabelAndSizes()
        {
            using var space = new OsFileSpace(__Image, OsFileOpenMode.ReadOnly);
            var fs = new BTRFSFileSystem(space, 0, space.ClusterCount);

            Assert.AreEqual(Label, fs.PartitionLabel);
            Assert.AreEqual(4096u, fs.Superblock.SectorSize);
            Assert.AreEqual(16384u, fs.Superblock.NodeSize);
            Assert.AreEqual(8ul, fs.SectorsPerCluster);
            Assert.AreEqual((ulong)new FileInfo(__Image).Length, fs.Superblock.TotalBytes);
            Assert.AreEqual(space.ClusterCount, fs.Superblock.SectorCount);
            Assert.AreEqual(space.ClusterCount / 8, fs.DataSpace.ClusterCount);
        }

        [Test]
        public void ListsRootAndSubdirectory()
        {
            using var space = new OsFileSpace(__Image, OsFileOpenMode.ReadOnly);
            var fs = new BTRFSFileSystem(space, 0, space.ClusterCount);

            var root = TestTools.List(fs, fs.RootDirectory);
            CollectionAssert.AreEquivalent(new[] { "small.txt", "big.bin", "zlib.txt", "lzo.txt", "zstd.txt", "hole.bin", "front.bin", "sub", "many" }, root.Keys);
            Assert.AreEqual(14ul, root["small.txt"].FileSize);
            Assert.AreEqual(300000ul, root["big.bin"].FileSize);
            Assert.AreEqual(FileTime, root["big.bin"].ModifyTime);
            Assert.IsFalse(root["big.bin"].IsDirectory);
            Assert.IsTrue(root["sub"].IsDirectory);
            Assert.AreEqual(FileTime, root["sub"].ModifyTime);
            Assert.IsFalse(fs.IsRootDirDescriptor(root["sub"].Descriptor));

            var sub = TestTools.List(fs, fs.DirectoryForDescriptor(root["sub"].Descriptor));
            CollectionAssert.AreEquivalent(new[] { "inner.txt" }, sub.Keys);
            Assert.AreEqual(11ul, sub["inner.txt"].FileSize);
            Assert.AreEqual(FileTime, sub["inner.txt"].ModifyTime);
        }

        [Test, Timeout(60000)]
        public void ReadsInlineRegularAndCompressedFilesBack()
        {
            using var space = new OsFileSpace(__Image, OsFileOpenMode.ReadOnly);
            var fs = new BTRFSFileSystem(space, 0, space.ClusterCount);
            var root = TestTools.List(fs, fs.RootDirectory);
            var sub = TestTools.List(fs, fs.DirectoryForDescriptor(root["sub"].Descriptor));

            CollectionAssert.AreEqual(__Files["small.txt"], TestTools.ReadFile(fs, root["small.txt"]));
            CollectionAssert.AreEqual(__Files["sub/inner.txt"], TestTools.ReadFile(fs, sub["inner.txt"]));
            CollectionAssert.AreEqual(__Files["big.bin"], TestTools.ReadFile(fs, root["big.bin"]));
            foreach (string name in new[] { "zlib.txt", "lzo.txt", "zstd.txt" })
            {
                CollectionAssert.AreEqual(__Files[name], TestTools.ReadFile(fs, root[name]), name);
                Assert.IsTrue(((BTRFSFile)fs.FileForDescriptor(root[name].Descriptor)).IsCompressed(), name);
            }
            Assert.IsFalse(((BTRFSFile)fs.FileForDescriptor(root["big.bin"].Descriptor)).IsCompressed());
            Assert.IsFalse(((BTRFSFile)fs.FileForDescriptor(root["small.txt"].Descriptor)).IsCompressed());
            Assert.IsFalse(((BTRFSFile)fs.FileForDescriptor(root["hole.bin"].Descriptor)).IsCompressed());
            Assert.AreEqual(1ul, fs.FileForDescriptor(root["hole.bin"].Descriptor).GetUsedClusters(new FSFileAbortToken()).MappingLength);
            // It begins with a hole: its one extent comes after the search's slot.
            CollectionAssert.AreEqual(__Files["front.bin"], TestTools.ReadFile(fs, root["front.bin"]));
            ExtentList frontClusters = fs.FileForDescriptor(root["front.bin"].Descriptor).GetUsedClusters(new FSFileAbortToken());
            Assert.AreEqual((1ul, 1ul), (frontClusters.LowestVcn, frontClusters.MappingLength));
        }

        [Test]
        public void ListsAndReadsADirectoryWhoseEntriesSpanLeaves()
        {
            using var space = new OsFileSpace(__Image, OsFileOpenMode.ReadOnly);
            var fs = new BTRFSFileSystem(space, 0, space.ClusterCount);
            Assert.Greater(fs.DefaultRoot.Node.Header.Level, 0, "the file tree has one leaf only");

            var many = TestTools.List(fs, fs.DirectoryForDescriptor(TestTools.List(fs, fs.RootDirectory)["many"].Descriptor));
            CollectionAssert.AreEquivalent(Enumerable.Range(0, ManyFiles).Select(i => $"file{i:D3}"), many.Keys);
            foreach (int i in new[] { 0, ManyFiles / 2, ManyFiles - 1 })
                CollectionAssert.AreEqual(__Files[$"many/file{i:D3}"], TestTools.ReadFile(fs, many[$"file{i:D3}"]));
        }

        [Test]
        public void ReadsFromInsideAnExtent()
        {
            using var space = new OsFileSpace(__Image, OsFileOpenMode.ReadOnly);
            var fs = new BTRFSFileSystem(space, 0, space.ClusterCount);
            var root = TestTools.List(fs, fs.RootDirectory);

            foreach (string name in new[] { "big.bin", "zlib.txt", "lzo.txt", "zstd.txt" })
                CollectionAssert.AreEqual(__Files[name].Skip(5000).Take(1000), TestTools.ReadFile(fs, root[name], 5000, 1000), name);
            CollectionAssert.AreEqual(__Files["small.txt"].Skip(7).Take(5), TestTools.ReadFile(fs, root["small.txt"], 7, 5));
        }

        [Test]
        public void RefusesAVolumeWithoutTheMagic()
        {
            using var space = new OsFileSpace(__Image, OsFileOpenMode.ReadOnly);
            using var sector = new Segment(512);
            uint tag = 0;
            space.ReadClusters(128, 1, sector);
            Assert.AreEqual(EStructureValidationStatus.Valid, new BTRFSBootSectorValidator().Validate(sector, null, ref tag));
            space.ReadClusters(127, 1, sector);
            Assert.AreEqual(EStructureValidationStatus.Invalid, new BTRFSBootSectorValidator().Validate(sector, null, ref tag));

            // The superblock is 64 KiB in: a volume taken to start one sector late has none there.
            Assert.Throws<PartitionException>(() => new BTRFSFileSystem(space, 1, space.ClusterCount - 1));
        }
    }
}
