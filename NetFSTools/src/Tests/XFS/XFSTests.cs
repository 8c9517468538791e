using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using NetFSTools.Space;
using NetFSTools.XFS;
using NetFSTools.XFS.FileSystem;
using NetFSTools.XFS.INode;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// XFS images made with mkfs.xfs -p from a protofile the fixture writes (xfsprogs); xfs_db -x
    /// then turns one file's single extent into two out of order with a hole between them, and
    /// raises the sizes of tail.bin and of sparse (no extents), so that they end in a hole.
    /// </summary>
    [TestFixture]
    public class XFSTests
    {
        private const int BlockSize = 4096;
        // Two allocation groups of 5120 blocks (the smallest AG is 16 MiB); mostly sparse on disk.
        private const long VolumeSize = 40 << 20;
        private const int LeafEntries = 300;
        private const int BlockEntries = 50;
        // frag.bin: 3 blocks, a 2-block hole, then 5000 bytes of 2 blocks.
        private const int FragHeadBlocks = 3, FragHoleBlocks = 2, FragTailBlocks = 2, FragTailBytes = 5000;
        // tail.bin: 10000 bytes of data, then a hole up to 20580 bytes.
        private const int TailData = 10000, TailSize = 20580, SparseSize = 5000;

        private string __Folder;
        private readonly Dictionary<string, byte[]> __Files = new Dictionary<string, byte[]>();

        [OneTimeSetUp]
        public void MakeImage()
        {
            __Folder = Path.Combine(Path.GetTempPath(), "netfstools-xfs-" + Guid.NewGuid());
            Directory.CreateDirectory(__Folder);
            var random = new Random(16);
            byte[] RandomBytes(int count) { var bytes = new byte[count]; random.NextBytes(bytes); return bytes; }

            __Files["hello.txt"] = Encoding.ASCII.GetBytes("Hello, XFS!\n");
            __Files["big.bin"] = RandomBytes(100000);
            byte[] head = RandomBytes(FragHeadBlocks * BlockSize), tail = RandomBytes(FragTailBlocks * BlockSize);
            __Files["frag.bin"] = head.Concat(new byte[FragHoleBlocks * BlockSize]).Concat(tail.Take(FragTailBytes)).ToArray();
            __Files["tail.bin"] = RandomBytes(TailData).Concat(new byte[TailSize - TailData]).ToArray();
            __Files["sparse"] = new byte[SparseSize];
            foreach (var file in __Files)
                File.WriteAllBytes(Source(file.Key), file.Value);
            File.WriteAllBytes(Source("tail.bin"), __Files["tail.bin"].Take(TailData).ToArray());
            File.WriteAllBytes(Source("sparse"), new byte[0]);
            // mkfs copies frag.bin as one extent: the tail blocks first, the head blocks behind them.
            File.WriteAllBytes(Source("frag.bin"), tail.Concat(head).ToArray());
            File.WriteAllBytes(Source("empty"), new byte[0]);

            var proto = new StringBuilder("/dev/null\n0 0\nd--755 0 0\n");
            foreach (string name in __Files.Keys)
                proto.Append($"{name} ---644 0 0 {Source(name)}\n");
            proto.Append("link l--777 0 0 hello.txt\n");
            proto.Append($"short d--755 0 0\none ---644 0 0 {Source("hello.txt")}\ntwo ---644 0 0 {Source("empty")}\n$\n");
            proto.Append("block d--755 0 0\n");
            for (int i = 0; i < BlockEntries; i++)
                proto.Append($"file-{i:D2} ---644 0 0 {Source("empty")}\n");
            proto.Append("$\nleaf d--755 0 0\n");
            for (int i = 0; i < LeafEntries; i++)
                proto.Append($"an-entry-with-a-longer-name-{i:D3} ---644 0 0 {Source("empty")}\n");
            proto.Append("$\n$\n");
            File.WriteAllText(Path.Combine(__Folder, "proto"), proto.ToString());

            foreach (var (image, options) in new[] { (Image, ""), (ImageV4, "-m crc=0") })
                TestTools.MakeImage(image, VolumeSize, "mkfs.xfs", $"-q -f -b size={BlockSize} -d agcount=2 -L TestVol {options} -p {Path.Combine(__Folder, "proto")}", "xfsprogs", TestSuite);

            string map = Run("xfs_db", $"-r -c \"path /frag.bin\" -c bmap {Image}");
            long start = long.Parse(Regex.Match(map, @"startblock (\d+)").Groups[1].Value);
            Run("xfs_db", $"-x -c \"path /frag.bin\" -c \"write core.nextents 2\" " +
                $"-c \"write u3.bmx[0].startoff 0\" -c \"write u3.bmx[0].startblock {start + FragTailBlocks}\" -c \"write u3.bmx[0].blockcount {FragHeadBlocks}\" " +
                $"-c \"write u3.bmx[1].startoff {FragHeadBlocks + FragHoleBlocks}\" -c \"write u3.bmx[1].startblock {start}\" -c \"write u3.bmx[1].blockcount {FragTailBlocks}\" " +
                $"-c \"write core.size {__Files["frag.bin"].Length}\" {Image}");
            Run("xfs_db", $"-x -c \"path /tail.bin\" -c \"write core.size {TailSize}\" -c \"path /sparse\" -c \"write core.size {SparseSize}\" {Image}");
        }

        [OneTimeTearDown]
        public void RemoveImage() => Directory.Delete(__Folder, true);

        private string Image => Path.Combine(__Folder, "xfs.img");

        /// <summary>The same files on a version 4 volume (no metadata CRCs, shorter inode and block headers).</summary>
        private string ImageV4 => Path.Combine(__Folder, "xfs-v4.img");

        private string Source(string name) => Path.Combine(__Folder, "source-" + name);

        private static string Run(string tool, string arguments) => TestTools.Run(tool, arguments, "xfsprogs", TestSuite);

        // mkfs.xfs makes volumes under 300 MB only for the XFS test suite, which it knows by these.
        private static void TestSuite(ProcessStartInfo start) =>
            start.EnvironmentVariables["TEST_DIR"] = start.EnvironmentVariables["TEST_DEV"] = start.EnvironmentVariables["QA_CHECK_FS"] = "1";

        private static XFSInodeHeader Inode(IFileNameInfo info) => ((XFSFileNameInfo)info).Inode.Header;

        [Test]
        public void MountsWithLabelAndSizes()
        {
            using var space = new OsFileSpace(Image, OsFileOpenMode.ReadOnly);
            var fs = new XFSFileSystem(space, 0, space.ClusterCount);

            Assert.AreEqual("TestVol", fs.PartitionLabel);
            Assert.AreEqual("5", fs.FSVersion);
            Assert.AreEqual((uint)BlockSize, fs.Superblock.BlockSize);
            Assert.AreEqual(8ul, fs.SectorsPerCluster);
            Assert.AreEqual(2u, fs.Superblock.AllocationGroupCount);
            Assert.AreEqual((ulong)VolumeSize, fs.Superblock.DataBlocks * BlockSize);
            Assert.AreEqual((ulong)VolumeSize / BlockSize, fs.Space.ClusterCount);
            Assert.AreEqual((ulong)VolumeSize / 512, fs.SectorCount);
        }

        [Test]
        public void ListsShortFormBlockAndLeafDirectories()
        {
            using var space = new OsFileSpace(Image, OsFileOpenMode.ReadOnly);
            var fs = new XFSFileSystem(space, 0, space.ClusterCount);

            // The root and short hold their entries in the inode, without "." and "..".
            var root = TestTools.List(fs, fs.RootDirectory);
            CollectionAssert.AreEquivalent(new[] { "hello.txt", "big.bin", "frag.bin", "tail.bin", "sparse", "link", "short", "block", "leaf" }, root.Keys);
            Assert.AreEqual(12ul, root["hello.txt"].FileSize);
            Assert.AreEqual(100000ul, root["big.bin"].FileSize);
            Assert.IsFalse(root["big.bin"].IsDirectory);
            Assert.IsTrue(root["short"].IsDirectory);
            Assert.IsTrue(fs.IsDirectory(root["short"].Descriptor));
            Assert.IsFalse(fs.IsDirectory(root["big.bin"].Descriptor));
            Assert.IsTrue(fs.IsRootDirDescriptor(fs.RootDirectory.Descriptor));
            Assert.IsFalse(fs.IsRootDirDescriptor(root["short"].Descriptor));
            Assert.AreEqual(FileAttributes.SymbolicLink, root["link"].Attributes);
            Assert.AreEqual("hello.txt", fs.FileForDescriptor(root["link"].Descriptor).SymbolicLink);

            Assert.AreEqual(XFSDataForkFormat.XFS_DINODE_FMT_LOCAL, Inode(root["short"]).DataForkFormat);
            Assert.AreEqual(XFSDataForkFormat.XFS_DINODE_FMT_EXTENTS, Inode(root["block"]).DataForkFormat);
            Assert.AreEqual(1, Inode(root["block"]).DataForkExtentCount);
            Assert.AreEqual(XFSDataForkFormat.XFS_DINODE_FMT_EXTENTS, Inode(root["leaf"]).DataForkFormat);
            Assert.Greater(Inode(root["leaf"]).DataForkExtentCount, 1);

            var shortDir = TestTools.List(fs, fs.DirectoryForDescriptor(root["short"].Descriptor));
            CollectionAssert.AreEquivalent(new[] { "one", "two" }, shortDir.Keys);
            Assert.AreEqual(12ul, shortDir["one"].FileSize);

            var block = TestTools.List(fs, fs.DirectoryForDescriptor(root["block"].Descriptor));
            CollectionAssert.AreEquivalent(new[] { ".", ".." }.Concat(Enumerable.Range(0, BlockEntries).Select(i => $"file-{i:D2}")), block.Keys);
            Assert.IsTrue(block[".."].IsDirectory);

            var leaf = TestTools.List(fs, fs.DirectoryForDescriptor(root["leaf"].Descriptor));
            CollectionAssert.AreEquivalent(new[] { ".", ".." }.Concat(Enumerable.Range(0, LeafEntries).Select(i => $"an-entry-with-a-longer-name-{i:D3}")), leaf.Keys);
            Assert.AreEqual(0ul, leaf["an-entry-with-a-longer-name-299"].FileSize);
        }

        [Test]
        public void ReadsFilesOfOneAndSeveralExtents()
        {
            using var space = new OsFileSpace(Image, OsFileOpenMode.ReadOnly);
            var fs = new XFSFileSystem(space, 0, space.ClusterCount);
            var root = TestTools.List(fs, fs.RootDirectory);

            foreach (string name in __Files.Keys)
                CollectionAssert.AreEqual(__Files[name], TestTools.ReadFile(fs, root[name]), name);

            // A byte of frag.bin's second extent (stored before its first) is at its absolute byte of the image.
            ILinearSpace frag = fs.FileForDescriptor(root["frag.bin"].Descriptor).EnumDataStreams(fs.DataSpace).Single();
            long inTail = (FragHeadBlocks + FragHoleBlocks) * BlockSize + 100;
            using var image = File.OpenRead(Image);
            image.Position = frag.GetAbsoluteByte(inTail);
            Assert.AreEqual(__Files["frag.bin"][inTail], image.ReadByte());
        }

        [Test]
        public void ListsAndReadsAVersion4Volume()
        {
            using var space = new OsFileSpace(ImageV4, OsFileOpenMode.ReadOnly);
            var fs = new XFSFileSystem(space, 0, space.ClusterCount);
            Assert.AreEqual("4", fs.FSVersion);

            var root = TestTools.List(fs, fs.RootDirectory);
            CollectionAssert.AreEquivalent(new[] { "one", "two" }, TestTools.List(fs, fs.DirectoryForDescriptor(root["short"].Descriptor)).Keys);
            Assert.AreEqual(BlockEntries + 2, TestTools.List(fs, fs.DirectoryForDescriptor(root["block"].Descriptor)).Count);
            Assert.AreEqual(LeafEntries + 2, TestTools.List(fs, fs.DirectoryForDescriptor(root["leaf"].Descriptor)).Count);
            foreach (string name in new[] { "hello.txt", "big.bin" })
                CollectionAssert.AreEqual(__Files[name], TestTools.ReadFile(fs, root[name]), name);
        }

        [Test]
        public void ListsDirectoriesOf64KiBBlocks()
        {
            string image = TestTools.MakeImage(Path.Combine(__Folder, "dir64k.img"), VolumeSize, "mkfs.xfs",
                $"-q -f -b size={BlockSize} -n size=65536 -d agcount=2 -p {Path.Combine(__Folder, "proto")}", "xfsprogs", TestSuite);
            using var space = new OsFileSpace(image, OsFileOpenMode.ReadOnly);
            var fs = new XFSFileSystem(space, 0, space.ClusterCount);

            var root = TestTools.List(fs, fs.RootDirectory);
            Assert.AreEqual(BlockEntries + 2, TestTools.List(fs, fs.DirectoryForDescriptor(root["block"].Descriptor)).Count);
            Assert.AreEqual(LeafEntries + 2, TestTools.List(fs, fs.DirectoryForDescriptor(root["leaf"].Descriptor)).Count);
        }

        [Test]
        public void CheckerRunsToTheEnd()
        {
            using var space = new OsFileSpace(Image, OsFileOpenMode.ReadOnly);
            CollectionAssert.IsEmpty(RunChecker(space));
        }

        [Test]
        public void CheckerTakesAnAGOfTwoToThe29BlocksAsConsistent()
        {
            // The first MiB of the image, its superblock telling of one AG of 2^29 blocks (log 29).
            byte[] head = new byte[1 << 20];
            using (var image = File.OpenRead(Image))
                image.Read(head, 0, head.Length);
            Array.Copy(new byte[] { 0x20, 0, 0, 0, 0, 0, 0, 1 }, 0, head, 84, 8); // agblocks, agcount
            head[124] = 29; // agblklog
            string path = Path.Combine(__Folder, "ag29.img");
            File.WriteAllBytes(path, head);

            using var space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
            CollectionAssert.IsEmpty(RunChecker(space));
        }

        [Test]
        public void LinearFreeBlockEndsWithItsFreeRun()
        {
            using var space = new OsFileSpace(Image, OsFileOpenMode.ReadOnly);
            var fs = new XFSFileSystem(space, 0, space.ClusterCount);
            BlockOfSectors run = fs.FreeSpaceManagement.GetAbsoluteAddressedFreeBlocks().First(block => block.Count > 8);

            BlockOfSectors found = fs.FreeSpaceManagement.FindLinearBlockFrom((ulong)run.LBA + 8, ClusterState.Free);
            Assert.AreEqual(run.LBA + 8, found.LBA);
            Assert.AreEqual(run.LastLBAExclusive, found.LastLBAExclusive);
        }

        [Test]
        public void FreeSpaceTreeWithAnInternalNodeGivesEveryFreeExtent()
        {
            // Files of 5 blocks aligned to a 4-block stripe unit leave a gap of 3 behind each: more
            // free extents than a 1 KiB leaf holds, so the tree by block number gets two levels.
            File.WriteAllBytes(Source("5k"), new byte[5120]);
            var proto = new StringBuilder("/dev/null\n0 0\nd--755 0 0\n");
            for (int i = 0; i < 200; i++)
                proto.Append($"f{i} ---644 0 0 {Source("5k")}\n");
            File.WriteAllText(Path.Combine(__Folder, "freesp.proto"), proto.Append("$\n").ToString());
            string image = TestTools.MakeImage(Path.Combine(__Folder, "freesp.img"), 32 << 20, "mkfs.xfs",
                $"-q -f -b size=1024 -d agcount=2,su=4k,sw=1 -p {Path.Combine(__Folder, "freesp.proto")}", "xfsprogs", TestSuite);
            string agf = Run("xfs_db", $"-r -c \"agf 0\" -c \"print bnolevel freeblks\" -c \"agf 1\" -c \"print freeblks\" {image}");
            StringAssert.Contains("bnolevel = 2", agf);

            using var space = new OsFileSpace(image, OsFileOpenMode.ReadOnly);
            var free = new XFSFileSystem(space, 0, space.ClusterCount).FreeSpaceManagement.GetAbsoluteAddressedFreeBlocks();
            Assert.AreEqual(2 * Regex.Matches(agf, @"freeblks = (\d+)").Cast<Match>().Sum(match => long.Parse(match.Groups[1].Value)), free.Sum(block => block.Count));
        }

        [Test]
        public void BlocksUsedAfterTheLastFreeOneAreOccupied()
        {
            // A file in a directory of the second AG, filling that AG's free space to its end.
            File.WriteAllBytes(Source("fill"), new byte[3728 * BlockSize]);
            File.WriteAllText(Path.Combine(__Folder, "fill.proto"), $"/dev/null\n0 0\nd--755 0 0\nd d--755 0 0\nf ---644 0 0 {Source("fill")}\n$\n$\n");
            string image = TestTools.MakeImage(Path.Combine(__Folder, "fill.img"), VolumeSize, "mkfs.xfs",
                $"-q -f -b size={BlockSize} -d agcount=2 -p {Path.Combine(__Folder, "fill.proto")}", "xfsprogs", TestSuite);
            using var space = new OsFileSpace(image, OsFileOpenMode.ReadOnly);
            XFSFreeSpaceManagement spaceMap = new XFSFileSystem(space, 0, space.ClusterCount).FreeSpaceManagement;
            List<BlockOfSectors> free = spaceMap.GetAbsoluteAddressedFreeBlocks().ToList();
            Assert.Less(free.Last().LastLBAExclusive, VolumeSize / 512, "the volume ends free");

            Assert.IsTrue(spaceMap.IsOccupiedSector(VolumeSize / 512 - 1));
            Assert.AreEqual(VolumeSize / 512 - free.Sum(block => block.Count), (long)spaceMap.GetOccupiedSectors());
        }

        private static List<string> RunChecker(IClusterSpace space) => TestTools.RunToTheEnd(new XFSChecker(space, 0));
    }
}
