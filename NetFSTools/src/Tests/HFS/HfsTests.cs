using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using NetFSTools.HFS;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// HFS+ and HFSX volumes built from bytes by HfsImage, and a classic HFS volume made with hfsutils,
    /// mounted from an image file.
    /// </summary>
    [TestFixture]
    public class HfsTests
    {
        private readonly List<string> __Paths = new List<string>();

        [TearDown]
        public void RemoveImages()
        {
            __Paths.ForEach(File.Delete);
            __Paths.Clear();
        }

        private OsFileSpace Space(byte[] image)
        {
            string path = Path.Combine(Path.GetTempPath(), "netfstools-hfs-" + Guid.NewGuid() + ".img");
            File.WriteAllBytes(path, image);
            __Paths.Add(path);
            return new OsFileSpace(path, OsFileOpenMode.ReadOnly);
        }

        private static byte[] Read(IFileSystem fs, IFileNameInfo info)
        {
            ILinearSpace stream = fs.FileForDescriptor(info.Descriptor).EnumDataStreams(fs.DataSpace).Single();
            using var buffer = new Segment((uint)stream.Size);
            stream.ReadData(0, (uint)stream.Size, buffer);
            return buffer.GetByteArray();
        }

        [TestCase(false, "HfsPlus", "4")]
        [TestCase(true, "Hfsx", "5")]
        public void MountsAndNamesTheVolume(bool hfsx, string type, string version)
        {
            using var space = Space(HfsImage.Build(hfsx));
            var fs = new HfsFileSystem(space, 0, space.ClusterCount);
            Assert.AreEqual(HfsImage.VolumeName, fs.PartitionLabel);
            Assert.AreEqual(type, fs.FSTypeName);
            Assert.AreEqual(version, fs.FSVersion);
            Assert.AreEqual(8ul, fs.SectorsPerCluster);
        }

        [Test]
        public void ListsTheRootAndAFolder()
        {
            using var space = Space(HfsImage.Build());
            var fs = new HfsFileSystem(space, 0, space.ClusterCount);

            // The root's records run from the first leaf node into the second.
            var root = TestTools.List(fs, fs.RootDirectory);
            CollectionAssert.AreEqual(new[] { "a.txt", "big.bin", "frag.bin", "sub" }, root.Keys);
            Assert.AreEqual((ulong)HfsImage.Small.Length, root["a.txt"].FileSize);
            Assert.AreEqual((ulong)HfsImage.Big.Length, root["big.bin"].FileSize);
            Assert.IsTrue(root["sub"].IsDirectory);
            Assert.IsFalse(root["a.txt"].IsDirectory);
            Assert.AreEqual(HfsImage.Created, root["a.txt"].CreateTime);
            Assert.AreEqual(HfsImage.Modified, root["a.txt"].ModifyTime);

            var sub = TestTools.List(fs, fs.DirectoryForDescriptor(root["sub"].Descriptor));
            CollectionAssert.AreEqual(new[] { "inner.txt" }, sub.Keys);
            Assert.AreEqual((ulong)HfsImage.Inner.Length, sub["inner.txt"].FileSize);
            Assert.AreEqual(HfsImage.Modified, sub["inner.txt"].AccessTime);
        }

        [Test]
        public void ReadsFilesBackByteForByte()
        {
            using var space = Space(HfsImage.Build());
            var fs = new HfsFileSystem(space, 0, space.ClusterCount);
            var root = TestTools.List(fs, fs.RootDirectory);

            CollectionAssert.AreEqual(HfsImage.Small, Read(fs, root["a.txt"]));
            // Two extents, blocks 9-11 and 13-14, the last one partly used.
            CollectionAssert.AreEqual(HfsImage.Big, Read(fs, root["big.bin"]));
            // Ten extents: eight in the catalog record, two in the extents overflow tree.
            CollectionAssert.AreEqual(HfsImage.Fragmented, Read(fs, root["frag.bin"]));
            var sub = TestTools.List(fs, fs.DirectoryForDescriptor(root["sub"].Descriptor));
            CollectionAssert.AreEqual(HfsImage.Inner, Read(fs, sub["inner.txt"]));
        }

        [Test]
        public void FindsOverflowExtentsInTheChildBeforeALaterFilesResourceForkKey()
        {
            using var space = Space(HfsImage.Build(twoLeafExtents: true));
            var fs = new HfsFileSystem(space, 0, space.ClusterCount);

            CollectionAssert.AreEqual(HfsImage.Fragmented, Read(fs, TestTools.List(fs, fs.RootDirectory)["frag.bin"]));
        }

        /// <summary>
        /// A classic HFS volume made with hfsutils: deleting a-longer-name.txt moves deleted.txt's
        /// record down its catalog leaf, so once deleted.txt is deleted too, its old copy lies whole
        /// in the leaf's free space. The name has odd length: hfsutils counts an even name's pad
        /// byte in keyLength.
        /// </summary>
        [Test]
        public void FindsADeletedRecordOnAClassicHfsVolume()
        {
            string folder = Path.Combine(Path.GetTempPath(), "netfstools-hfs-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                string image = Path.Combine(folder, "classic.img"), file = Path.Combine(folder, "file");
                File.WriteAllText(file, "gone\n");
                // hfsutils keeps the current volume in $HOME/.hcwd.
                Action<ProcessStartInfo> home = start => start.Environment["HOME"] = folder;
                TestTools.MakeImage(image, 1 << 20, "hformat", "-l Classic", "hfsutils", home);
                foreach (var (tool, arguments) in new[] { ("hmount", image), ("hcopy", "-r " + file + " :a-longer-name.txt"),
                    ("hcopy", "-r " + file + " :deleted.txt"), ("hdel", ":a-longer-name.txt"), ("hdel", ":deleted.txt") })
                    TestTools.Run(tool, arguments, "hfsutils", home);

                using var space = new OsFileSpace(image, OsFileOpenMode.ReadOnly);
                var fs = new HfsFileSystem(space, 0, space.ClusterCount);
                fs.HfsHelper.PrepareForRecover(CancellationToken.None);
                // Node 1 is the catalog's only leaf.
                var found = fs.HfsHelper.GetDeletedEntities(fs.CatalogFile.ReadNode(1)).Single(record => record.Name == "deleted.txt");
                Assert.AreEqual(17u, found.ID);
                Assert.AreEqual(5ul, found.Size);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private List<string> RunChecker(byte[] image, uint percent)
        {
            using var space = Space(image);
            return TestTools.RunToTheEnd(new HFSCheckerJob(space, 0, 0), percent);
        }

        [Test]
        public void CheckerRunsToTheEnd()
        {
            CollectionAssert.IsEmpty(RunChecker(HfsImage.Build(), 100));
        }

        [Test]
        public void CheckerWarnsOfHeaderFields()
        {
            byte[] image = HfsImage.Build();
            HfsImage.Put(image, 1024 + 4, 1 << 13, 4);         // journaled, with journalInfoBlock 0
            HfsImage.Put(image, 1024 + 8, 0x41424344, 4);      // last mounted by "ABCD"
            HfsImage.Put(image, 1024 + 16, 0, 8);              // no create or modify date
            CollectionAssert.AreEqual(new[]
            {
                "Diagnostics_FileSystems_HFS_CreateTimeUnset", "Diagnostics_FileSystems_HFS_ModifyTimeUnset",
                "Diagnostics_FileSystems_HFS_UnusualLastMountedVersion", "Diagnostics_FileSystems_HFS_JournalBlockEmpty",
            }, RunChecker(image, 100));
        }

        [Test]
        public void CheckerEndsWithOneWarningOnAVolumeItCannotMount()
        {
            byte[] image = HfsImage.Build();
            HfsImage.Put(image, 1024, 0x4142, 2);
            // The bad signature fails the mount (a PartitionException) before any check runs.
            CollectionAssert.AreEqual(new[] { "PartitionException_MessageBase" }, RunChecker(image, 0));
        }
    }
}
