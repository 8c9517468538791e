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

        private void Run(string tool, string arguments)
        {
            var start = new ProcessStartInfo(File.Exists("/usr/sbin/" + tool) ? "/usr/sbin/" + tool : tool, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = __Dir
            };
            start.EnvironmentVariables["MTOOLS_SKIP_CHECK"] = "1";
            start.EnvironmentVariables["TZ"] = "UTC";
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.AreEqual(0, process.ExitCode, tool + " " + arguments + ": " + output);
        }

        private string Put(string name, byte[] content)
        {
            File.WriteAllBytes(Path.Combine(__Dir, name), content);
            return name;
        }

        /// <summary>
        /// Formats fs.img as kind ("fat12", "fat16", "fat32", "exfat") labelled "DISK KIND", fills a
        /// FAT with files, and returns a disk image holding it at PartitionStart.
        /// </summary>
        private string MakeDisk(string kind)
        {
            string label = "DISK " + kind.ToUpperInvariant();
            if (kind == "exfat")
            {
                using (FileStream image = File.Create(Path.Combine(__Dir, "fs.img")))
                    image.SetLength(4 << 20);
                Run("mkfs.exfat", $"-L \"{label}\" fs.img");
            }
            else
            {
                // FAT32 needs at least 65525 clusters.
                string size = kind == "fat12" ? "-s 4 fs.img 2048" : kind == "fat16" ? "-s 4 fs.img 20480" : "-s 1 fs.img 34000";
                Run("mkfs.fat", $"-F {kind.Substring(3)} -S 512 -n \"{label}\" -C {size}");
                Run("mcopy", "-i fs.img " + Put("small1", __Small1) + " ::/SMALL1.BIN");
                Run("mcopy", "-i fs.img " + Put("small2", __Small2) + " ::/SMALL2.BIN");
                Run("mdel", "-i fs.img ::/SMALL1.BIN");
                if (kind == "fat32")
                {
                    // FSInfo's next-free hint unknown: mtools then fills the hole SMALL1 left.
                    byte[] fs = File.ReadAllBytes(Path.Combine(__Dir, "fs.img"));
                    for (int i = 0; i < 4; i++)
                        fs[BitConverter.ToUInt16(fs, 48) * 512 + 492 + i] = 0xFF;
                    File.WriteAllBytes(Path.Combine(__Dir, "fs.img"), fs);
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
            Assert.AreEqual(BigFileTime.Ticks / TimeSpan.TicksPerSecond, big.ModifyTime.Ticks / TimeSpan.TicksPerSecond);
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

        private static List<string> RunToTheEnd(BaseSpaceCheckerJob job)
        {
            var warnings = new List<string>();
            job.OnEmit += (type, message) =>
            {
                if (type == BaseSpaceCheckerJob.ESpaceCheckerMessageType.FscmtWarning)
                    warnings.Add(message);
            };
            job.Start();
            job.WaitCompletion();
            Assert.AreEqual(JobCompleteonStatus.Complete, job.CompleteonStatus);
            Assert.AreEqual(100u, job.CurrentActionPercent);
            return warnings;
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

            CollectionAssert.IsEmpty(RunToTheEnd(job));
        }
    }
}
