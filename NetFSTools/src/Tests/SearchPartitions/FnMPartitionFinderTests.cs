using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using NetFSTools.Ext;
using NetFSTools.FAT;
using NetFSTools.GPT;
using NetFSTools.NTFS;
using NetFSTools.SearchPartitions;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// A disk image with an MBR and a FAT32 (mkfs.fat, dosfstools), an NTFS (mkntfs, ntfs-3g) and an
    /// ext4 (mkfs.ext4, e2fsprogs) partition, each made in its own image and copied in at its start;
    /// and a copy of the disk whose partition table is wiped.
    /// </summary>
    [TestFixture]
    public class FnMPartitionFinderTests
    {
        private const long FatStart = 2048, FatCount = 69632, NtfsStart = FatStart + FatCount, NtfsCount = 8192, ExtStart = NtfsStart + NtfsCount, ExtCount = 8192;

        private string __Folder, __Disk, __Wiped;

        private sealed class Log : IPartitionsFinderLog
        {
            public readonly List<string> Errors = new List<string>();
            public void NewMessage(string message) { }
            public void NewErrorMessage(string message) => Errors.Add(message);
        }

        private static void Entry(byte[] sector0, int index, byte type, long start, long count)
        {
            sector0[446 + 16 * index + 4] = type;
            BitConverter.GetBytes((uint)start).CopyTo(sector0, 446 + 16 * index + 8);
            BitConverter.GetBytes((uint)count).CopyTo(sector0, 446 + 16 * index + 12);
            sector0[510] = 0x55;
            sector0[511] = 0xAA;
        }

        [OneTimeSetUp]
        public void MakeDisks()
        {
            __Folder = Path.Combine(Path.GetTempPath(), "netfstools-fnm-" + Guid.NewGuid());
            Directory.CreateDirectory(__Folder);
            string fat = Path.Combine(__Folder, "fat.img"), ntfs = Path.Combine(__Folder, "ntfs.img"), ext = Path.Combine(__Folder, "ext.img");
            TestTools.MakeImage(fat, FatCount * 512, "mkfs.fat", "-F 32 -s 1 -n FATVOL", "dosfstools");
            TestTools.MakeImage(ntfs, NtfsCount * 512, "mkntfs", "-F -q -Q -L NTFSVOL", "ntfs-3g");
            TestTools.MakeImage(ext, ExtCount * 512, "mkfs.ext4", "-q -F -L EXTVOL", "e2fsprogs");

            var sector0 = new byte[512];
            Entry(sector0, 0, 0x0C, FatStart, FatCount);
            Entry(sector0, 1, 0x07, NtfsStart, NtfsCount);
            Entry(sector0, 2, 0x83, ExtStart, ExtCount);
            __Disk = Path.Combine(__Folder, "disk.img");
            __Wiped = Path.Combine(__Folder, "wiped.img");
            foreach (string disk in new[] { __Disk, __Wiped })
            {
                using var file = File.Create(disk);
                file.Write(sector0, 0, disk == __Disk ? 512 : 0);
                foreach (var (image, start) in new[] { (fat, FatStart), (ntfs, NtfsStart), (ext, ExtStart) })
                {
                    file.Position = start * 512;
                    using var part = File.OpenRead(image);
                    part.CopyTo(file);
                }
            }
        }

        [OneTimeTearDown]
        public void RemoveDisks() => Directory.Delete(__Folder, true);

        private static string[] Describe(FnMPartitionFinder finder) =>
            finder.FoundPartitions.Select(p => $"{p.FSType} {p.StartSector}+{p.SectorsCount} {p.ValidFileSystem?.GetType().Name} {p.ValidFileSystem?.PartitionLabel}").ToArray();

        // mkntfs keeps the volume's last sector for its boot sector's copy.
        private static readonly string[] Expected =
        {
            $"FAT32 {FatStart}+{FatCount} {nameof(FATFileSystem)} FATVOL", $"NTFS {NtfsStart}+{NtfsCount - 1} {nameof(NtfsFileSystem)} NTFSVOL",
            $"EXT4 {ExtStart}+{ExtCount} {nameof(ExtFileSystem)} EXTVOL"
        };

        [Test]
        public void CheckMbrPartitionsListsThePartitionsOfTheTable()
        {
            using var space = new OsFileSpace(__Disk, OsFileOpenMode.ReadOnly);
            var log = new Log();
            var finder = new FnMPartitionFinder(space, log);
            finder.CheckMbrPartitions(EmptyLongOperation.Instance);
            CollectionAssert.AreEqual(Expected, Describe(finder));
            CollectionAssert.IsEmpty(log.Errors);
            Assert.AreEqual(100, finder.Progress);
        }

        [Test]
        public void QuickSearchFindsThePartitionsOfAWipedDiskByTheirBootSectors()
        {
            using var space = new OsFileSpace(__Wiped, OsFileOpenMode.ReadOnly);
            var finder = new FnMPartitionFinder(space);
            finder.CheckMbrPartitions(EmptyLongOperation.Instance);
            CollectionAssert.IsEmpty(finder.FoundPartitions);
            // The disk ends where ext4 ends, so the search reaches the end.
            Assert.AreEqual(FinderStatus.OK, finder.QuickSearch(EmptyLongOperation.Instance, 0, 4096, 512));
            CollectionAssert.AreEqual(Expected, Describe(finder));
        }

        [Test]
        public void ValidatePartitionOfAnNtfsBootSectorCopyFindsTheVolumeBeforeIt()
        {
            using var space = new OsFileSpace(__Disk, OsFileOpenMode.ReadOnly);
            var finder = new FnMPartitionFinder(space);
            // mkntfs writes the copy in the volume's last sector, one past the size its boot sector gives.
            var copy = new FnMPartitionInfo(FileSystemType.NTFS, NtfsStart + NtfsCount - 1, NtfsCount - 1, "");
            Assert.IsTrue(finder.ValidatePartition(EmptyLongOperation.Instance, copy).Item1);
            Assert.AreEqual(NtfsStart, copy.StartSector);
            Assert.IsTrue(copy.UseCustomBootSector);
            Assert.AreEqual(NtfsStart + NtfsCount - 1, copy.CustomBootSectorLBA);
            Assert.AreEqual("NTFSVOL", copy.ValidFileSystem.PartitionLabel);
        }

        /// <summary>
        /// A sparse GPT disk whose APFS partition (an mkapfs container) starts past 2 TiB, a start
        /// that needs more than 32 bits.
        /// </summary>
        [Test]
        public void CheckMbrPartitionsMountsAnApfsContainerPast2TiB()
        {
            const long start = (1L << 32) + 2048;
            using var space = new OsFileSpace(ApfsGptDisk(start, null), OsFileOpenMode.ReadOnly);
            var finder = new FnMPartitionFinder(space);
            finder.CheckMbrPartitions(EmptyLongOperation.Instance);
            var container = finder.FoundPartitions.Single();
            Assert.AreEqual(start, container.StartSector);
            Assert.AreEqual("APFSVOL", container.SubItems.Single().ValidFileSystem.PartitionLabel);
        }

        /// <summary>
        /// The superblock's block keeps its magic but fails its checksum: the container can't be read.
        /// </summary>
        [Test]
        public void CheckMbrPartitionsSkipsAnApfsContainerItCannotRead()
        {
            using var space = new OsFileSpace(ApfsGptDisk(2048, 1000), OsFileOpenMode.ReadOnly);
            var finder = new FnMPartitionFinder(space);
            finder.CheckMbrPartitions(EmptyLongOperation.Instance);
            Assert.IsEmpty(finder.FoundPartitions);
        }

        /// <summary>
        /// A sparse GPT disk with one APFS partition at start, a byte of whose first block is
        /// changed where damagedByte is given.
        /// </summary>
        private string ApfsGptDisk(long start, int? damagedByte)
        {
            const long count = 128 << 11;
            string apfs = ApfsImage.Make(__Folder, "apfs.img", "APFSVOL", Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
            string disk = Path.Combine(__Folder, "gpt.img");
            var head = new byte[3 * 512];
            Entry(head, 0, 0xEE, 1, uint.MaxValue);
            // The GPT header: its first usable LBA and its entries' LBA, count and size; then the entry.
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(head, 512);
            BitConverter.GetBytes(34UL).CopyTo(head, 512 + 40);
            BitConverter.GetBytes(2UL).CopyTo(head, 512 + 72);
            BitConverter.GetBytes(128U).CopyTo(head, 512 + 80);
            BitConverter.GetBytes(128U).CopyTo(head, 512 + 84);
            GPTTypes.M_APFS_PARTITION.ToByteArray().CopyTo(head, 1024);
            BitConverter.GetBytes(start).CopyTo(head, 1024 + 32);
            BitConverter.GetBytes(start + count - 1).CopyTo(head, 1024 + 40);
            using (var file = File.Create(disk))
            {
                file.Write(head, 0, head.Length);
                file.SetLength((start + count) * 512);
            }
            TestTools.Run("dd", $"if={apfs} of={disk} bs=4096 seek={start / 8} conv=sparse,notrunc", "coreutils");
            if (damagedByte is int offset)
            {
                using var file = File.OpenWrite(disk);
                file.Seek(start * 512 + offset, SeekOrigin.Begin);
                file.WriteByte(0xA5);
            }
            return disk;
        }

        [Test]
        public void ABitLockerVolumeInThePartitionTableIsReported()
        {
            const long start = 2048;
            var guid = Guid.NewGuid();
            var disk = new byte[(start + 512) * 512];
            Entry(disk, 0, 0x07, start, 512);
            // A Windows 7 BitLocker volume header, and its first FVE metadata block 64 KiB in.
            long header = start * 512, block = header + 0x10000;
            Encoding.ASCII.GetBytes("-FVE-FS-").CopyTo(disk, header + 3);
            BitConverter.GetBytes((ushort)512).CopyTo(disk, header + 11);
            disk[header + 13] = 8;
            new byte[] { 0xE0, 0x1F }.CopyTo(disk, header + 36);
            for (int i = 0; i < 3; i++)
                BitConverter.GetBytes(0x10000L * (i + 1)).CopyTo(disk, header + 0xB0 + 8 * i);
            Encoding.ASCII.GetBytes("-FVE-FS-").CopyTo(disk, block);
            disk[block + 10] = 2;
            guid.ToByteArray().CopyTo(disk, block + 0x50);
            string path = Path.Combine(__Folder, "bitlocker.img");
            File.WriteAllBytes(path, disk);

            using var space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
            var finder = new FnMPartitionFinder(space);
            finder.CheckMbrPartitions(EmptyLongOperation.Instance);
            Assert.IsTrue(finder.IsBitlocked);
            var info = finder.BitlockerInfos.Single();
            Assert.AreEqual(guid, info.VolumeGUID);
            Assert.AreEqual((ulong)header, info.AbsoluteStartOffset);
            Assert.IsTrue(info.TryForceDislockUsingKeyStream);
            CollectionAssert.IsEmpty(finder.FoundPartitions);
        }
    }
}
