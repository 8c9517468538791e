using System;
using System.IO;
using System.Linq;
using System.Text;
using NetFSTools.GPT;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    [TestFixture]
    public class PartitionTableTests
    {
        private static void Entry(byte[] disk, long sector, int index, byte type, uint start, uint count)
        {
            int at = (int)(sector * 512) + 446 + 16 * index;
            disk[at + 4] = type;
            BitConverter.GetBytes(start).CopyTo(disk, at + 8);
            BitConverter.GetBytes(count).CopyTo(disk, at + 12);
            disk[sector * 512 + 510] = 0x55;
            disk[sector * 512 + 511] = 0xAA;
        }

        private static string[] List(byte[] disk)
        {
            string path = Path.Combine(Path.GetTempPath(), "netfstools-pt-" + Guid.NewGuid() + ".img");
            File.WriteAllBytes(path, disk);
            try
            {
                using var space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
                return PartitionTable.EnumPartitions(space).Select(p => $"{p.StartingSector}+{p.SectorCount} {p.PartitionType} {p.Label}".TrimEnd()).ToArray();
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Test]
        public void PartitionsOfAnMbrDiskWithAnExtendedPartition()
        {
            var disk = new byte[4096 * 512];
            Entry(disk, 0, 0, 0x0C, 63, 1000);
            Entry(disk, 0, 1, 0x05, 2048, 2048);
            // Logical partitions start from their own EBR; the next EBR from the extended partition's start.
            Entry(disk, 2048, 0, 0x06, 63, 500);
            Entry(disk, 2048, 1, 0x05, 1024, 1024);
            Entry(disk, 3072, 0, 0x0B, 63, 500);
            CollectionAssert.AreEqual(new[] { "63+1000 FAT32", "2048+2048 ExtendedPartition", "2111+500 FAT16", "3072+1024 ExtendedPartition", "3135+500 FAT32" }, List(disk));
        }

        [Test]
        public void PartitionsOfAGptDisk()
        {
            const int sectors = 8192;
            var disk = new byte[sectors * 512];
            Entry(disk, 0, 0, 0xEE, 1, sectors - 1);
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(disk, 512);
            BitConverter.GetBytes((ulong)(sectors - 1)).CopyTo(disk, 512 + 32);
            BitConverter.GetBytes(34UL).CopyTo(disk, 512 + 40);
            BitConverter.GetBytes(2UL).CopyTo(disk, 512 + 72);
            BitConverter.GetBytes(128U).CopyTo(disk, 512 + 80);
            BitConverter.GetBytes(128U).CopyTo(disk, 512 + 84);
            void Part(int index, Guid type, ulong first, ulong last, string name)
            {
                int at = 1024 + 128 * index;
                type.ToByteArray().CopyTo(disk, at);
                Guid.NewGuid().ToByteArray().CopyTo(disk, at + 16);
                BitConverter.GetBytes(first).CopyTo(disk, at + 32);
                BitConverter.GetBytes(last).CopyTo(disk, at + 40);
                Encoding.Unicode.GetBytes(name).CopyTo(disk, at + 56);
            }
            Part(0, GPTTypes.EFI_SYSTEM_PARTITION, 40, 2047, "EFI");
            Part(1, GPTTypes.W_BASIC_DATA_PARTITION, 2048, 6143, "Data");
            Part(4, GPTTypes.M_APFS_PARTITION, 6144, 8000, "Mac");
            CollectionAssert.AreEqual(new[] { "40+2008 FAT32 EFI", "2048+4096 NTFS Data", "6144+1857 APFS Mac" }, List(disk));
        }
    }
}
