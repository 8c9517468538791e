using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common;
using NetFSTools.exFAT;
using NetFSTools.FAT;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// FAT12/16/32 and exFAT volumes made with dosfstools, mtools and exfatprogs, placed at
    /// PartitionStart inside a disk image and mounted from that start and their length.
    /// </summary>
    [TestFixture]
    public class FATTests
    {
        private const ulong PartitionStart = 63;
        private static readonly DateTime BigFileTime = new DateTime(2021, 3, 4, 5, 6, 8, DateTimeKind.Utc);
        private string __Dir;
        private ulong __PartitionLength;
        private readonly byte[] __Big = Bytes(800000, 1), __Small1 = Bytes(5000, 2), __Small2 = Bytes(3000, 3), __Inner = Bytes(1500, 4);

        private static byte[] Bytes(int count, int seed)
        {
            byte[] bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        [SetUp]
        public void MakeDir() => Directory.CreateDirectory(__Dir = Path.Combine(Path.GetTempPath(), "netfstools-fat-" + Guid.NewGuid()));

        [TearDown]
        public void RemoveDir() => Directory.Delete(__Dir, true);

        private const string Packages = "dosfstools, mtools, exfatprogs";

        private void Run(string tool, string arguments) => TestTools.Run(tool, arguments, Packages, InDir);

        private void InDir(ProcessStartInfo start)
        {
            start.WorkingDirectory = __Dir;
            start.EnvironmentVariables["MTOOLS_SKIP_CHECK"] = "1";
            start.EnvironmentVariables["TZ"] = "UTC";
        }

        private string Put(string name, byte[] content)
        {
            File.WriteAllBytes(Path.Combine(__Dir, name), content);
            return name;
        }

        /// <summary>
        /// Formats fs.img as kind ("fat12", "fat16", "fat32", "exfat") labelled "DISK KIND", puts the
        /// files in (mtools; entry sets written in for exFAT), and returns a disk image holding it at
        /// PartitionStart. FAT32 needs at least 65525 clusters: 34 MB with 512-byte clusters.
        /// </summary>
        private string MakeDisk(string kind)
        {
            string label = "DISK " + kind.ToUpperInvariant();
            if (kind == "exfat")
            {
                AddExFATEntries(TestTools.MakeImage(Path.Combine(__Dir, "fs.img"), 4 << 20, "mkfs.exfat", $"-L \"{label}\"", Packages, InDir));
            }
            else
            {
                string size = kind == "fat12" ? "-s 4 fs.img 2048" : kind == "fat16" ? "-s 4 fs.img 20480" : "-s 1 fs.img 34000";
                Run("mkfs.fat", $"-F {kind.Substring(3)} -S 512 -n \"{label}\" -C {size}");
                Run("mcopy", "-i fs.img " + Put("small1", __Small1) + " ::/SMALL1.BIN");
                Run("mcopy", "-i fs.img " + Put("small2", __Small2) + " ::/SMALL2.BIN");
                Run("mdel", "-i fs.img ::/SMALL1.BIN");
                if (kind == "fat32")
                {
                    // FSInfo's next-free hint unknown: mtools then fills the hole SMALL1 left.
                    using var fs = new FileStream(Path.Combine(__Dir, "fs.img"), FileMode.Open, FileAccess.ReadWrite);
                    fs.Position = 48;
                    fs.Position = (fs.ReadByte() | fs.ReadByte() << 8) * 512 + 492;
                    fs.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4);
                }
                File.SetLastWriteTimeUtc(Path.Combine(__Dir, Put("big", __Big)), BigFileTime);
                Run("mcopy", "-m -i fs.img big \"::/Big Fragmented File.bin\"");
                Run("mattrib", "-i fs.img +r +h \"::/Big Fragmented File.bin\"");
                Run("mmd", "-i fs.img ::/SubDir");
                Run("mcopy", "-i fs.img " + Put("inner", __Inner) + " \"::/SubDir/Inner File.txt\"");
            }
            string disk = Path.Combine(__Dir, "disk.img");
            using (FileStream output = File.Create(disk))
            using (FileStream input = File.OpenRead(Path.Combine(__Dir, "fs.img")))
            {
                output.Position = (long)PartitionStart * 512;
                input.CopyTo(output);
                __PartitionLength = (ulong)input.Length / 512;
                output.SetLength(output.Length + 8 * 512);
            }
            return disk;
        }

        /// <summary>
        /// One file entry set as exFAT stores it: file entry, stream extension (contiguous data, no
        /// FAT chain) and name entries of 15 characters; all its times are BigFileTime.
        /// </summary>
        private static byte[] EntrySet(string name, ushort attributes, uint cluster, ulong size)
        {
            int nameEntries = (name.Length + 14) / 15;
            byte[] set = new byte[64 + 32 * nameEntries];
            set[0] = 0x85;
            set[1] = (byte)(1 + nameEntries);
            BitConverter.GetBytes(attributes).CopyTo(set, 4);
            for (int offset = 8; offset < 20; offset += 4)
            {
                BitConverter.GetBytes((ushort)(5 << 11 | 6 << 5 | 4)).CopyTo(set, offset);
                BitConverter.GetBytes((ushort)((2021 - 1980) << 9 | 3 << 5 | 4)).CopyTo(set, offset + 2);
            }
            set[32] = 0xC0;
            set[33] = 3;
            set[35] = (byte)name.Length;
            BitConverter.GetBytes(size).CopyTo(set, 40);
            BitConverter.GetBytes(cluster).CopyTo(set, 52);
            BitConverter.GetBytes(size).CopyTo(set, 56);
            for (int entry = 0; entry < nameEntries; entry++)
            {
                set[64 + 32 * entry] = 0xC1;
                System.Text.Encoding.Unicode.GetBytes(name.Substring(15 * entry, Math.Min(15, name.Length - 15 * entry))).CopyTo(set, 66 + 32 * entry);
            }
            return set;
        }

        /// <summary>
        /// exfatprogs writes no files: the root gets "Big Fragmented File.bin" (clusters 40..) and
        /// "SubDir" (cluster 30) holding "Inner File.txt" (cluster 31) and the empty "Empty.txt", after
        /// its label, bitmap and up-case entries.
        /// </summary>
        private void AddExFATEntries(string image)
        {
            byte[] fs = File.ReadAllBytes(image);
            int clusterSize = 512 << fs[109];
            int Cluster(uint cluster) => (int)(BitConverter.ToUInt32(fs, 88) * 512 + (cluster - 2) * clusterSize);
            int root = Cluster(BitConverter.ToUInt32(fs, 96));
            while (fs[root] != 0)
                root += 32;
            byte[] big = EntrySet("Big Fragmented File.bin", 0x23, 40, (ulong)__Big.Length);
            big.CopyTo(fs, root);
            EntrySet("SubDir", 0x10, 30, (ulong)clusterSize).CopyTo(fs, root + big.Length);
            byte[] inner = EntrySet("Inner File.txt", 0x20, 31, (ulong)__Inner.Length);
            inner.CopyTo(fs, Cluster(30));
            // An empty file: first cluster 0, length 0 and NoFatChain clear (flags 1), as a new file has them.
            byte[] empty = EntrySet("Empty.txt", 0x20, 0, 0);
            empty[33] = 1;
            empty.CopyTo(fs, Cluster(30) + inner.Length);
            __Big.CopyTo(fs, Cluster(40));
            __Inner.CopyTo(fs, Cluster(31));
            File.WriteAllBytes(image, fs);
        }

        private IFileSystem Mount(string kind, IClusterSpace space) => kind == "exfat"
            ? new exFATFileSystem(space, PartitionStart, __PartitionLength)
            : new FATFileSystem(space, PartitionStart, __PartitionLength);

        private static IFileNameInfo Entry(IFileSystem fs, IFSDirectory directory, string name) =>
            directory.EnumDirContents(fs).Single(info => info.FileName == name);

        private static byte[] ReadAll(IFsFile file, IFileSystem fs)
        {
            ILinearSpace data = file.EnumDataStreams(fs.DataSpace).Single();
            using var bytes = new Segment(data.Size);
            data.ReadData(0, (uint)data.Size, bytes);
            return bytes.GetByteArray();
        }

        [TestCase("fat12", "FAT12")]
        [TestCase("fat16", "FAT16")]
        [TestCase("fat32", "FAT32")]
        [TestCase("exfat", "exFAT")]
        public void MountsFromThePartitionStartAndLengthAndReadsTheLabel(string kind, string typeName)
        {
            using var space = new OsFileSpace(MakeDisk(kind), OsFileOpenMode.ReadOnly);
            IFileSystem fs = Mount(kind, space);

            Assert.AreEqual(typeName, fs.FSTypeName);
            Assert.AreEqual("DISK " + kind.ToUpperInvariant(), fs.PartitionLabel);
            Assert.AreEqual(__PartitionLength, fs.Space.ClusterCount);
            Assert.AreEqual(PartitionStart + fs.FirstClusterSector, (ulong)fs.DataSpace.GetAbsoluteSector(0));
        }

        [TestCase("fat12")]
        [TestCase("fat16")]
        [TestCase("fat32")]
        public void ListsTheRootAndASubdirectory(string kind)
        {
            using var space = new OsFileSpace(MakeDisk(kind), OsFileOpenMode.ReadOnly);
            IFileSystem fs = Mount(kind, space);

            List<IFileNameInfo> root = fs.RootDirectory.EnumDirContents(fs).ToList();
            CollectionAssert.AreEqual(new[] { "?MALL1.BIN", "SMALL2.BIN", "Big Fragmented File.bin", "SubDir" }, root.Select(info => info.FileName));
            Assert.AreEqual(FileAttributes.Deleted | FileAttributes.Archive, root[0].Attributes);

            var big = (FATFileNameInfo)root[2];
            Assert.AreEqual("BIGFRA~1BIN", big.ShortFileName);
            Assert.AreEqual(800000ul, big.FileSize);
            Assert.AreEqual(FileAttributes.Archive | FileAttributes.Hidden | FileAttributes.ReadOnly, big.Attributes);
            Assert.AreEqual(BigFileTime.Ticks, big.ModifyTime.Ticks);
            Assert.IsFalse(big.IsDirectory);
            Assert.IsTrue(root[3].IsDirectory);

            List<IFileNameInfo> subDir = fs.DirectoryForDescriptor(root[3].Descriptor).EnumDirContents(fs).ToList();
            CollectionAssert.AreEqual(new[] { ".", "..", "Inner File.txt" }, subDir.Select(info => info.FileName));
            Assert.AreEqual(1500ul, ((FATFileNameInfo)subDir[2]).FileSize);
            Assert.AreSame(fs.RootDirectory, fs.DirectoryForDescriptor(subDir[1].Descriptor));
        }

        [TestCase("fat12")]
        [TestCase("fat16")]
        [TestCase("fat32")]
        public void ReadsFilesBackByteForByteAFragmentedOneToo(string kind)
        {
            using var space = new OsFileSpace(MakeDisk(kind), OsFileOpenMode.ReadOnly);
            IFileSystem fs = Mount(kind, space);

            IFsFile big = fs.FileForDescriptor(Entry(fs, fs.RootDirectory, "Big Fragmented File.bin").Descriptor);
            Assert.AreEqual(2, big.GetUsedClusters(new FSFileAbortToken()).Count, "fragments");
            CollectionAssert.AreEqual(__Big, ReadAll(big, fs));
            CollectionAssert.AreEqual(__Small2, ReadAll(fs.FileForDescriptor(Entry(fs, fs.RootDirectory, "SMALL2.BIN").Descriptor), fs));
            IFSDirectory subDir = fs.DirectoryForDescriptor(Entry(fs, fs.RootDirectory, "SubDir").Descriptor);
            CollectionAssert.AreEqual(__Inner, ReadAll(fs.FileForDescriptor(Entry(fs, subDir, "Inner File.txt").Descriptor), fs));
        }

        [TestCase("fat12")]
        [TestCase("fat16")]
        public void TheBitmapSetsOneBitPerClusterTheFilesTake(string kind)
        {
            string disk = MakeDisk(kind);
            using (var image = new FileStream(disk, FileMode.Open, FileAccess.ReadWrite))
            {
                // The free cluster 450 marked bad (0xFF7, 0xFFF7): its bit stays clear. Its FAT12
                // entry is even, so it takes the low 12 bits of its two bytes.
                byte[] boot = new byte[512];
                image.Position = (long)PartitionStart * 512;
                image.Read(boot, 0, 512);
                image.Position = (long)(PartitionStart + BitConverter.ToUInt16(boot, 14)) * 512 + (kind == "fat12" ? 450 * 3 / 2 : 450 * 2);
                image.Write(BitConverter.GetBytes((ushort)(kind == "fat12" ? 0xFF7 : 0xFFF7)), 0, 2);
            }
            using var space = new OsFileSpace(disk, OsFileOpenMode.ReadOnly);
            IFileSystem fs = Mount(kind, space);

            IFSDirectory subDir = fs.DirectoryForDescriptor(Entry(fs, fs.RootDirectory, "SubDir").Descriptor);
            IFileNameInfo[] files = { Entry(fs, fs.RootDirectory, "Big Fragmented File.bin"), Entry(fs, fs.RootDirectory, "SMALL2.BIN"),
                Entry(fs, fs.RootDirectory, "SubDir"), Entry(fs, subDir, "Inner File.txt") };
            int taken = files.Sum(info => fs.FileForDescriptor(info.Descriptor).GetUsedClusters(new FSFileAbortToken()).Sum(extent => (int)extent.Length));
            IFileSystemBitmap bitmap = ((FATFileSystem)fs).Bitmap;
            using var bits = new Segment(bitmap.Size);
            bitmap.ReadData(0, (uint)bitmap.Size, bits);
            Assert.AreEqual(taken, bits.GetByteArray().Sum(b => Convert.ToString(b, 2).Count(c => c == '1')));
        }

        [Test]
        public void ExFATListsAndReadsTheRootAndASubdirectory()
        {
            using var space = new OsFileSpace(MakeDisk("exfat"), OsFileOpenMode.ReadOnly);
            IFileSystem fs = Mount("exfat", space);

            List<IFileNameInfo> root = fs.RootDirectory.EnumDirContents(fs).ToList();
            CollectionAssert.AreEqual(new[] { "Big Fragmented File.bin", "SubDir" }, root.Select(info => info.FileName));
            var big = (ExFATFileNameInfo)root[0];
            Assert.AreEqual(FileAttributes.Archive | FileAttributes.Hidden | FileAttributes.ReadOnly, big.Attributes);
            Assert.AreEqual((ulong)__Big.Length, big.FileSize);
            Assert.AreEqual(BigFileTime.Ticks, big.ModifyTime.Ticks);
            Assert.IsTrue(root[1].IsDirectory);
            CollectionAssert.AreEqual(__Big, ReadAll(fs.FileForDescriptor(big.Descriptor), fs));

            IFSDirectory subDir = fs.DirectoryForDescriptor(root[1].Descriptor);
            CollectionAssert.AreEqual(__Inner, ReadAll(fs.FileForDescriptor(Entry(fs, subDir, "Inner File.txt").Descriptor), fs));
        }

        [Test]
        public void AnExFATEntryWithZeroTimesIsListed()
        {
            string disk = MakeDisk("exfat");
            using (var image = new FileStream(disk, FileMode.Open, FileAccess.ReadWrite))
            {
                var boot = new byte[512];
                image.Position = (long)PartitionStart * 512;
                image.Read(boot, 0, boot.Length);
                // Empty.txt's entry set follows Inner File.txt's 96 bytes in SubDir (cluster 30); its
                // times are bytes 8..19.
                image.Position = (long)(PartitionStart + BitConverter.ToUInt32(boot, 88)) * 512 + (30 - 2) * (512 << boot[109]) + 96 + 8;
                image.Write(new byte[12], 0, 12);
            }
            using var space = new OsFileSpace(disk, OsFileOpenMode.ReadOnly);
            IFileSystem fs = Mount("exfat", space);

            IFSDirectory subDir = fs.DirectoryForDescriptor(Entry(fs, fs.RootDirectory, "SubDir").Descriptor);
            CollectionAssert.AreEqual(new[] { "Inner File.txt", "Empty.txt" }, subDir.EnumDirContents(fs).Select(info => info.FileName));
        }

        [Test]
        public void AnEmptyExFATFileHasNoBytesAndNoClusters()
        {
            using var space = new OsFileSpace(MakeDisk("exfat"), OsFileOpenMode.ReadOnly);
            IFileSystem fs = Mount("exfat", space);

            IFSDirectory subDir = fs.DirectoryForDescriptor(Entry(fs, fs.RootDirectory, "SubDir").Descriptor);
            IFsFile empty = fs.FileForDescriptor(Entry(fs, subDir, "Empty.txt").Descriptor);
            Assert.AreEqual(0ul, empty.EnumDataStreams(fs.DataSpace).Single().Size);
            CollectionAssert.IsEmpty(empty.GetUsedClusters(new FSFileAbortToken()));
        }

        [Test]
        public void AFAT12RootListsPastItsFirstSector()
        {
            // FAT12/16 keep the root in the sectors after the FATs; 20 entries fill more than one.
            Run("mkfs.fat", "-F 12 -S 512 -C fs.img 2048");
            string[] names = Enumerable.Range(0, 20).Select(i => Put($"F{i:D2}.BIN", new[] { (byte)i })).ToArray();
            Run("mcopy", "-i fs.img " + string.Join(" ", names) + " ::/");
            using var space = new OsFileSpace(Path.Combine(__Dir, "fs.img"), OsFileOpenMode.ReadOnly);
            var fs = new FATFileSystem(space, 0, space.ClusterCount);

            CollectionAssert.AreEqual(names, fs.RootDirectory.EnumDirContents(fs).Select(info => info.FileName));
        }

        [Test]
        public void TheLastFreeRunEndsAtTheVolumesLastCluster()
        {
            using var space = new OsFileSpace(MakeDisk("fat16"), OsFileOpenMode.ReadOnly);
            var fs = (FATFileSystem)Mount("fat16", space);
            ulong dataStart = PartitionStart + fs.FirstClusterSector;
            // From mid-volume, past every file.
            BlockOfSectors free = fs.OccupiedSpace.FindLinearBlockFrom(dataStart + fs.DataSpaceClusterCount * 2, ClusterState.Free);

            Assert.AreEqual(dataStart + fs.DataSpaceClusterCount * fs.SectorsPerCluster, (ulong)free.LastLBAExclusive);
        }

        [Test]
        public void ADirectoryWhoseEntriesFillItsClusterListsItsLastEntry()
        {
            // ".", ".." and 14 short-name entries fill one 512-byte cluster.
            Run("mkfs.fat", "-F 12 -S 512 -s 1 -C fs.img 1024");
            Run("mmd", "-i fs.img ::/D");
            string[] names = Enumerable.Range(0, 14).Select(i => Put($"F{i:D2}.BIN", new[] { (byte)i })).ToArray();
            Run("mcopy", "-i fs.img " + string.Join(" ", names) + " ::/D/");
            using var space = new OsFileSpace(Path.Combine(__Dir, "fs.img"), OsFileOpenMode.ReadOnly);
            var fs = new FATFileSystem(space, 0, space.ClusterCount);

            IFSDirectory dir = fs.DirectoryForDescriptor(Entry(fs, fs.RootDirectory, "D").Descriptor);
            CollectionAssert.AreEqual(new[] { ".", ".." }.Concat(names), dir.EnumDirContents(fs).Select(info => info.FileName));
        }

        [Test]
        public void AFAT12JustUnderTheFAT16CountIsFAT12()
        {
            // 4039 one-sector clusters; the root directory's 32 sectors are not among them.
            Run("mkfs.fat", "-F 12 -S 512 -s 1 -C fs.img 2055");
            Run("mcopy", "-i fs.img " + Put("small1", __Small1) + " ::/SMALL1.BIN");
            using var space = new OsFileSpace(Path.Combine(__Dir, "fs.img"), OsFileOpenMode.ReadOnly);
            var fs = new FATFileSystem(space, 0, space.ClusterCount);

            Assert.AreEqual("FAT12", fs.FSTypeName);
            CollectionAssert.AreEqual(__Small1, ReadAll(fs.FileForDescriptor(Entry(fs, fs.RootDirectory, "SMALL1.BIN").Descriptor), fs));
        }

        [Test]
        public void AFAT16JustUnderTheFAT32CountMounts()
        {
            // 65471 one-sector clusters; with the root directory's 32 sectors added instead of
            // subtracted they would be 65535, a FAT32 count, and the FAT16 boot sector check fails.
            Run("mkfs.fat", "-F 16 -S 512 -s 1 -C fs.img 33020");
            using var space = new OsFileSpace(Path.Combine(__Dir, "fs.img"), OsFileOpenMode.ReadOnly);
            var fs = new FATFileSystem(space, 0, space.ClusterCount);

            Assert.AreEqual("FAT16", fs.FSTypeName);
        }

        [TestCase("fat12")]
        [TestCase("fat16")]
        [TestCase("fat32")]
        [TestCase("exfat")]
        public void CheckerJobsRunOverTheVolumeToTheEnd(string kind)
        {
            using var space = new OsFileSpace(MakeDisk(kind), OsFileOpenMode.ReadOnly);
            var partition = new BoundedClusterSpace(space, PartitionStart, __PartitionLength);
            BaseSpaceCheckerJob job = kind == "exfat" ? new exFATCheckerJob(partition, 0) : new FATCheckerJob(partition, 0);

            CollectionAssert.IsEmpty(TestTools.RunToTheEnd(job));
        }

        [TestCase("fat16", "Diagnostics_FileSystems_FAT_CopiesDifferent")]
        [TestCase("exfat", "Diagnostics_FileSystems_exFAT_MainBackupBootSectorsNotIdentity")]
        public void CheckerJobsWarnWhenTheCopiesDiffer(string kind, string warning)
        {
            string disk = MakeDisk(kind);
            using (var image = new FileStream(disk, FileMode.Open, FileAccess.ReadWrite))
            {
                // FAT16: the whole second FAT; exFAT: the backup boot sector's serial number.
                byte[] boot = new byte[512];
                image.Position = (long)PartitionStart * 512;
                image.Read(boot, 0, 512);
                int fatSize = BitConverter.ToUInt16(boot, 22);
                image.Position = (long)(PartitionStart + (kind == "exfat" ? 12ul : BitConverter.ToUInt16(boot, 14) + (ulong)fatSize)) * 512
                    + (kind == "exfat" ? 100 : 0);
                byte[] garbage = Enumerable.Repeat((byte)0xAB, kind == "exfat" ? 4 : fatSize * 512).ToArray();
                image.Write(garbage, 0, garbage.Length);
            }
            using var space = new OsFileSpace(disk, OsFileOpenMode.ReadOnly);
            var partition = new BoundedClusterSpace(space, PartitionStart, __PartitionLength);
            BaseSpaceCheckerJob job = kind == "exfat" ? new exFATCheckerJob(partition, 0) : new FATCheckerJob(partition, 0);

            CollectionAssert.AreEqual(new[] { warning }, TestTools.RunToTheEnd(job));
        }

        [Test]
        public void TheFATCheckerComparesOneSectorFATs()
        {
            Run("mkfs.fat", "-F 12 -S 512 -C fs.img 400");
            string image = Path.Combine(__Dir, "fs.img");
            using (var stream = new FileStream(image, FileMode.Open, FileAccess.ReadWrite))
            {
                // One reserved sector and one sector per FAT: the second FAT is sector 2.
                stream.Position = 2 * 512;
                stream.Write(Enumerable.Repeat((byte)0xAB, 512).ToArray(), 0, 512);
            }
            using var space = new OsFileSpace(image, OsFileOpenMode.ReadOnly);
            var job = new FATCheckerJob(new BoundedClusterSpace(space, 0, space.ClusterCount), 0);

            CollectionAssert.AreEqual(new[] { "Diagnostics_FileSystems_FAT_CopiesDifferent" }, TestTools.RunToTheEnd(job));
        }
    }
}
