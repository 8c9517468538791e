using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS;
using NetFSTools.APFS.DataStructures.Native;
using NetFSTools.APFS.Exception;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// APFS containers made with mkapfs (apfsprogs); ApfsImage adds a file and an encrypted volume.
    /// </summary>
    [TestFixture]
    public class ApfsTests
    {
        private const string ContainerUuid = "0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0";
        private const string VolumeUuid = "11223344-5566-7788-99aa-bbccddeeff00";
        private const ulong DataBlock = 30000;

        private string __Folder;
        private string __Plain;
        private string __TwoLevels;
        private string __Encrypted;
        private byte[] __Content;

        [OneTimeSetUp]
        public void MakeImages()
        {
            __Folder = Path.Combine(Path.GetTempPath(), "netfstools-apfs-" + Guid.NewGuid());
            Directory.CreateDirectory(__Folder);
            __Content = new byte[6000];
            new Random(14).NextBytes(__Content);
            __Plain = ApfsImage.Make(__Folder, "plain.img", "TestVol", ContainerUuid, VolumeUuid);
            ApfsImage.AddFile(__Plain, "hello.bin", __Content, DataBlock, false);
            __TwoLevels = ApfsImage.Make(__Folder, "two-levels.img", "TestVol", ContainerUuid, VolumeUuid);
            ApfsImage.AddFile(__TwoLevels, "hello.bin", __Content, DataBlock, true);
            __Encrypted = ApfsImage.Make(__Folder, "encrypted.img", "Secret", ContainerUuid, VolumeUuid);
            ApfsImage.MakeEncrypted(__Encrypted, ApfsImage.DiskGuid(ContainerUuid), Guid.NewGuid(), DataBlock);
        }

        [OneTimeTearDown]
        public void DeleteImages() => Directory.Delete(__Folder, true);

        [Test]
        public void OpensContainerAndListsVolumes()
        {
            using var space = new OsFileSpace(__Plain, OsFileOpenMode.ReadOnly);
            var container = ApfsContainer.Create(space, 0, space.ClusterCount, "disk");

            Assert.AreEqual(4096u, container.ClusterSize);
            Assert.AreEqual(32768ul, container.ClusterCount);
            var volume = container.Volumes().Single();
            Assert.AreEqual("TestVol", volume.PartitionLabel);
            Assert.AreEqual(VolumeUuid, volume.UUID.ToLowerInvariant());
            Assert.IsFalse(volume.IsEncrypted);
            Assert.AreEqual("TestVol", container.GetVolume(0).PartitionLabel);
        }

        /// <summary>
        /// With two levels, the lookups go through the index root and the object map, and the root
        /// listing goes on from one leaf to the next.
        /// </summary>
        [TestCase(false)]
        [TestCase(true)]
        public void ListsRootAndReadsFile(bool twoLevels)
        {
            using var space = new OsFileSpace(twoLevels ? __TwoLevels : __Plain, OsFileOpenMode.ReadOnly);
            var volume = ApfsContainer.Create(space, 0, space.ClusterCount, "disk").Volumes().Single();

            var root = TestTools.List(volume, volume.RootDirectory);
            CollectionAssert.AreEquivalent(new[] { "root", "private-dir" }, root.Keys);
            Assert.IsTrue(root["root"].IsDirectory);

            var files = TestTools.List(volume, volume.DirectoryForDescriptor(root["root"].Descriptor));
            CollectionAssert.AreEquivalent(new[] { "hello.bin" }, files.Keys);
            var file = files["hello.bin"];
            Assert.IsFalse(file.IsDirectory);
            Assert.AreEqual((ulong)__Content.Length, file.FileSize);

            ILinearSpace data = volume.FileForDescriptor(file.Descriptor).EnumDataStreams(volume.DataSpace).Single();
            using var buffer = new Segment(data.Size);
            data.ReadData(0, (uint)data.Size, buffer);
            CollectionAssert.AreEqual(__Content, buffer.GetByteArray());
        }

        /// <summary>
        /// A folder made after its file (as when files are moved into a new folder): its record
        /// ends the tree, alone in the last leaf, and its listing ends there.
        /// </summary>
        [Test]
        public void ListingEndsAtTheEndOfTheTree()
        {
            const ulong folder = 17;
            string image = ApfsImage.Make(__Folder, "moved.img", "TestVol", ContainerUuid, VolumeUuid);
            ApfsImage.AddFile(image, "hello.bin", __Content, DataBlock, true, split: 6, parent: folder);
            using var space = new OsFileSpace(image, OsFileOpenMode.ReadOnly);
            var volume = ApfsContainer.Create(space, 0, space.ClusterCount, "disk").Volumes().Single();

            var names = volume.EnumDirContents(volume.DirectoryForDescriptor(folder)).Take(10).Select(info => info.FileName);
            CollectionAssert.AreEqual(new[] { "hello.bin" }, names);
        }

        [Test]
        public void BitmapMarksTheUsedBlocks()
        {
            using var space = new OsFileSpace(__Plain, OsFileOpenMode.ReadOnly);
            var container = ApfsContainer.Create(space, 0, space.ClusterCount, "disk");

            Assert.AreEqual(container.ClusterCount / 8, container.Bitmap.Size);
            using var bitmap = new Segment(container.Bitmap.Size);
            container.Bitmap.ReadData(0, (uint)bitmap.Size, bitmap);
            ulong used = (ulong)bitmap.GetByteArray().Sum(b => Enumerable.Range(0, 8).Count(bit => (b >> bit & 1) != 0));
            Assert.AreEqual(container.ClusterCount - ApfsImage.FreeBlocks(__Plain), used);
            Assert.IsTrue(bitmap.BitState(0));
        }

        [Test]
        public void OtherDataIsNoContainer()
        {
            string path = Path.Combine(__Folder, "zeros.img");
            File.WriteAllBytes(path, new byte[1 << 20]);
            using var space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);

            Assert.IsNull(ApfsContainer.Create(space, 0, space.ClusterCount, "disk"));
        }

        [Test]
        public void EncryptedVolumeAsksForPassword()
        {
            using var space = new OsFileSpace(__Encrypted, OsFileOpenMode.ReadOnly);
            var container = ApfsContainer.Create(space, 0, space.ClusterCount, "disk");
            var volume = container.Volumes().Single();

            Assert.IsTrue(volume.IsEncrypted);
            Assert.IsFalse(volume.IsUnlocked);
            Assert.AreEqual("", volume.PasswordHint);
            Assert.IsFalse(volume.TrySetPassword("password"));

            using var uuid = new Segment(16);
            uuid.FillFrom(ApfsImage.DiskGuid(VolumeUuid).ToByteArray());
            Assert.Throws<ApfsVolumePasswordException>(() =>
                container.GetVolumeKey(Marshal.PtrToStructure<APFS_UUID>(uuid.Data), System.Text.Encoding.UTF8.GetBytes("password")));
        }

        [Test]
        public void AFileOfALockedVolumeIsNotReadAsItsEncryptedBlocks()
        {
            string image = ApfsImage.Make(__Folder, "locked.img", "Secret", ContainerUuid, VolumeUuid);
            ApfsImage.MakeEncrypted(image, ApfsImage.DiskGuid(ContainerUuid), Guid.NewGuid(), DataBlock);
            ApfsImage.AddFile(image, "hello.bin", __Content, DataBlock + 1, false);
            using var space = new OsFileSpace(image, OsFileOpenMode.ReadOnly);
            var volume = ApfsContainer.Create(space, 0, space.ClusterCount, "disk").Volumes().Single();
            var files = TestTools.List(volume, volume.DirectoryForDescriptor(TestTools.List(volume, volume.RootDirectory)["root"].Descriptor));

            Assert.IsFalse(volume.IsUnlocked);
            Assert.Throws<IOException>(() => TestTools.ReadFile(volume, files["hello.bin"]));
        }

        [Test]
        public void CheckerRunsToTheEnd()
        {
            using var space = new OsFileSpace(__Plain, OsFileOpenMode.ReadOnly);
            CollectionAssert.IsEmpty(TestTools.RunToTheEnd(new APFSCheckerJob(space, 0)));
        }
    }
}
