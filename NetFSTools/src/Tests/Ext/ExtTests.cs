using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using NetFSTools.Ext;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// Ext2/3/4 images made with mkfs.ext2/3/4 -d from a folder the fixture fills (e2fsprogs).
    /// </summary>
    [TestFixture]
    public class ExtTests
    {
        private static readonly DateTime FileTime = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        private const string LongLinkTarget = "sub/a-link-target-name-longer-than-the-sixty-bytes-of-the-inode-block-array";

        /// <summary>
        /// The checker's warning for a volume never mounted: mount time 0 is before its creation time.
        /// </summary>
        private const string NeverMounted = "Diagnostics_FileSystems_Ext_VerifySuperblockConstants_LastMountTimeLessThanCreatedTime";

        private const int SparseRuns = 6;
        private const int SparseRunStep = 3000 + 65536;

        private const long HugeSize = (5L << 30) + 10;
        private static readonly byte[] HugeTail = System.Text.Encoding.ASCII.GetBytes("tail-bytes");

        private string __Folder;
        private readonly Dictionary<string, byte[]> __Files = new Dictionary<string, byte[]>();

        [OneTimeSetUp]
        public void MakeImages()
        {
            __Folder = Path.Combine(Path.GetTempPath(), "netfstools-ext-" + Guid.NewGuid());
            string content = Path.Combine(__Folder, "content");
            Directory.CreateDirectory(Path.Combine(content, "sub"));

            var random = new Random(12);
            byte[] big = new byte[300000];
            random.NextBytes(big);
            __Files["hello.txt"] = System.Text.Encoding.ASCII.GetBytes("Hello, ext!\n");
            __Files["big.bin"] = big;
            __Files["sub/inner.txt"] = System.Text.Encoding.ASCII.GetBytes("inner file\n");
            foreach (var file in __Files)
                File.WriteAllBytes(Path.Combine(content, file.Key), file.Value);

            // Six runs of 3000 bytes with 64 KiB holes between them: more extents than the inode holds,
            // so ext4 gives the file an extent tree block.
            byte[] sparse = new byte[SparseRuns * SparseRunStep - 65536];
            using (var stream = File.Create(Path.Combine(content, "sparse.bin")))
            {
                for (int run = 0; run < SparseRuns; run++)
                {
                    var bytes = new byte[3000];
                    random.NextBytes(bytes);
                    Array.Copy(bytes, 0, sparse, run * SparseRunStep, 3000);
                    stream.Seek(run * SparseRunStep, SeekOrigin.Begin);
                    stream.Write(bytes, 0, 3000);
                }
            }
            __Files["sparse.bin"] = sparse;

            // A sparse file past 4 GiB: its size needs the high 32 bits, and with 1 KiB blocks its tail
            // sits behind the triple indirect block.
            using (var stream = File.Create(Path.Combine(content, "huge.bin")))
            {
                stream.Seek(HugeSize - HugeTail.Length, SeekOrigin.Begin);
                stream.Write(HugeTail, 0, HugeTail.Length);
            }

            Run("ln", "-s sub/inner.txt " + Path.Combine(content, "link"));
            Run("ln", "-s " + LongLinkTarget + " " + Path.Combine(content, "longlink"));
            foreach (string path in __Files.Keys.Concat(new[] { "sub" }))
                File.SetLastWriteTimeUtc(Path.Combine(content, path), FileTime);

            // ext4 with 4 KiB blocks maps by extents; ext2 and ext3 with 1 KiB blocks use direct, single
            // and double indirect blocks for big.bin.
            foreach (var (type, blockSize) in new[] { ("ext2", 1024), ("ext3", 1024), ("ext4", 4096) })
                Run("mkfs." + type, $"-q -F -b {blockSize} -L Vol_{type} -d {content} {Image(type)} 8M");
        }

        [OneTimeTearDown]
        public void RemoveImages() => Directory.Delete(__Folder, true);

        private string Image(string type) => Path.Combine(__Folder, type + ".img");

        /// <summary>
        /// A copy of an image, behind `before` bytes of which the first sector holds an MBR signature,
        /// with bytes patched at given offsets of the copied image.
        /// </summary>
        private string CopyImage(string type, int before, params (long offset, byte[] bytes)[] patches)
        {
            string path = Path.Combine(__Folder, Guid.NewGuid() + ".img");
            using var stream = File.Create(path);
            stream.Seek(510, SeekOrigin.Begin);
            stream.Write(new byte[] { 0x55, 0xAA }, 0, 2);
            stream.Seek(before, SeekOrigin.Begin);
            byte[] image = File.ReadAllBytes(Image(type));
            foreach (var (offset, bytes) in patches)
                Array.Copy(bytes, 0, image, offset, bytes.Length);
            stream.Write(image, 0, image.Length);
            return path;
        }

        private static List<string> RunChecker(IClusterSpace space, ulong extStart) => TestTools.RunToTheEnd(new ExtChecker(space, 0, extStart));

        private static void Run(string tool, string arguments) => TestTools.Run(tool, arguments, "e2fsprogs, coreutils");

        [TestCase("ext2", ExtType.Ext2, 1024u)]
        [TestCase("ext3", ExtType.Ext3, 1024u)]
        [TestCase("ext4", ExtType.Ext4, 4096u)]
        public void MountsWithLabelAndSizes(string type, ExtType extType, uint blockSize)
        {
            using var space = new OsFileSpace(Image(type), OsFileOpenMode.ReadOnly);
            var fs = new ExtFileSystem(space, 0, space.ClusterCount);

            Assert.AreEqual("Vol_" + type, fs.PartitionLabel);
            Assert.AreEqual(blockSize, fs.Superblock.BlockSize);
            Assert.AreEqual(blockSize / 512, fs.SectorsPerCluster);
            Assert.AreEqual(8ul * 1024 * 1024, (ulong)fs.Superblock.CommonFields.s_blocks_count * blockSize);
            Assert.AreEqual(8ul * 1024 * 1024 / blockSize, fs.DataSpace.ClusterCount);
            Assert.AreEqual(16384ul, fs.SectorCount);

            using var superblock = new Segment(1024);
            space.ReadClusters(2, 2, superblock);
            var bootSector = new ExtBootSector(superblock);
            Assert.AreEqual(extType, bootSector.ExtType);
            Assert.AreEqual(16384L, bootSector.NumberOfSectors);
        }

        [TestCase("ext2")]
        [TestCase("ext4")]
        public void ListsRootSubdirectoryAndSymlinks(string type)
        {
            using var space = new OsFileSpace(Image(type), OsFileOpenMode.ReadOnly);
            var fs = new ExtFileSystem(space, 0, space.ClusterCount);

            var root = TestTools.List(fs, fs.RootDirectory);
            CollectionAssert.AreEquivalent(new[] { ".", "..", "lost+found", "hello.txt", "big.bin", "sparse.bin", "huge.bin", "sub", "link", "longlink" }, root.Keys);
            Assert.AreEqual(12ul, root["hello.txt"].FileSize);
            Assert.AreEqual(300000ul, root["big.bin"].FileSize);
            Assert.AreEqual(FileTime, root["big.bin"].ModifyTime);
            Assert.IsFalse(root["big.bin"].IsDirectory);
            Assert.IsTrue(root["sub"].IsDirectory);
            Assert.AreEqual(FileTime, root["sub"].ModifyTime);

            var sub = TestTools.List(fs, fs.DirectoryForDescriptor(root["sub"].Descriptor));
            CollectionAssert.AreEquivalent(new[] { ".", "..", "inner.txt" }, sub.Keys);
            Assert.AreEqual(11ul, sub["inner.txt"].FileSize);
            Assert.AreEqual(FileTime, sub["inner.txt"].ModifyTime);
            Assert.AreEqual(FileAttributes.Archive, sub["inner.txt"].Attributes);

            Assert.AreEqual(FileAttributes.SymbolicLink, root["link"].Attributes);
            Assert.AreEqual("sub/inner.txt", fs.FileForDescriptor(root["link"].Descriptor).SymbolicLink);
            Assert.AreEqual(LongLinkTarget, fs.FileForDescriptor(root["longlink"].Descriptor).SymbolicLink);
        }

        [TestCase("ext2")]
        [TestCase("ext4")]
        public void ReadsFilesBackByteForByte(string type)
        {
            using var space = new OsFileSpace(Image(type), OsFileOpenMode.ReadOnly);
            var fs = new ExtFileSystem(space, 0, space.ClusterCount);
            var root = TestTools.List(fs, fs.RootDirectory);
            var sub = TestTools.List(fs, fs.DirectoryForDescriptor(root["sub"].Descriptor));

            CollectionAssert.AreEqual(__Files["hello.txt"], TestTools.ReadFile(fs, root["hello.txt"]));
            CollectionAssert.AreEqual(__Files["big.bin"], TestTools.ReadFile(fs, root["big.bin"]));
            CollectionAssert.AreEqual(__Files["sub/inner.txt"], TestTools.ReadFile(fs, sub["inner.txt"]));
            CollectionAssert.AreEqual(__Files["sparse.bin"], TestTools.ReadFile(fs, root["sparse.bin"]));

            // The holes have no blocks: only those of the six runs are used.
            uint blockSize = fs.Superblock.BlockSize;
            ulong usedBlocks = 0;
            for (uint run = 0; run < SparseRuns; run++)
                usedBlocks += (run * SparseRunStep + 2999) / blockSize - run * SparseRunStep / blockSize + 1;
            ExtentList used = fs.FileForDescriptor(root["sparse.bin"].Descriptor).GetUsedClusters(new FSFileAbortToken());
            Assert.AreEqual(usedBlocks, used.MappingLength);
        }

        [TestCase("ext2")]
        [TestCase("ext4")]
        public void CheckerRunsToTheEnd(string type)
        {
            using var space = new OsFileSpace(Image(type), OsFileOpenMode.ReadOnly);
            CollectionAssert.AreEqual(new[] { NeverMounted }, RunChecker(space, 0));
        }

        [Test]
        public void CheckerChecksAVolumeInsideADisk()
        {
            // The volume starts at sector 2048, behind a first sector that holds an MBR signature.
            using var space = new OsFileSpace(CopyImage("ext4", 2048 * 512), OsFileOpenMode.ReadOnly);
            CollectionAssert.AreEqual(new[] { NeverMounted }, RunChecker(space, 2048));
        }

        [Test]
        public void CheckerWarnsOfFreeCountsAboveTotalsAndBootAreaData()
        {
            // s_free_blocks_count (superblock offset 12) and s_free_inodes_count (16) above any total.
            byte[] many = BitConverter.GetBytes(uint.MaxValue);
            using var space = new OsFileSpace(CopyImage("ext2", 0, (0, new byte[] { 0xEB }), (1024 + 12, many), (1024 + 16, many)), OsFileOpenMode.ReadOnly);
            CollectionAssert.AreEqual(new[]
            {
                "Diagnostics_FileSystems_Ext_VerifySuperblockConstants_TotalInodesLessThanFreeInodes",
                "Diagnostics_FileSystems_Ext_VerifySuperblockConstants_TotalBlockLessThanFreeInodes",
                NeverMounted,
                "Diagnostics_FileSystems_Ext_First1024bytesContainsSomeData"
            }, RunChecker(space, 0));
        }

        [Test]
        public void RefusesAVolumeWithoutTheExtMagic()
        {
            // s_magic is at offset 56 of the superblock.
            using var space = new OsFileSpace(CopyImage("ext2", 0, (1024 + 56, new byte[2])), OsFileOpenMode.ReadOnly);
            Assert.Throws<Exception>(() => new ExtFileSystem(space, 0, space.ClusterCount));

            using var superblock = new Segment(1024);
            space.ReadClusters(2, 2, superblock);
            uint tag = 0;
            Assert.AreEqual(EStructureValidationStatus.Invalid, new ExtBootSectorValidator().Validate(superblock, null, ref tag));
        }

        [TestCase("ext2")]
        [TestCase("ext4")]
        public void ReadsTheTailOfAFileOver4GiB(string type)
        {
            using var space = new OsFileSpace(Image(type), OsFileOpenMode.ReadOnly);
            var fs = new ExtFileSystem(space, 0, space.ClusterCount);
            IFileNameInfo huge = TestTools.List(fs, fs.RootDirectory)["huge.bin"];

            Assert.AreEqual((ulong)HugeSize, huge.FileSize);
            ILinearSpace data = fs.FileForDescriptor(huge.Descriptor).EnumDataStreams(fs.DataSpace).Single();
            using var buffer = new Segment(4096);
            data.ReadData((ulong)HugeSize - 4096, 4096, buffer);
            CollectionAssert.AreEqual(new byte[4096 - HugeTail.Length].Concat(HugeTail), buffer.GetByteArray());
        }
    }
}
