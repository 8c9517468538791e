using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using NetFSTools.NTFS;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests.NTFS
{
    /// <summary>
    /// One 8 MB NTFS image made with mkntfs and filled with ntfscp (package ntfs-3g): a resident
    /// file, enough names for the root index to need index allocation, and a file written into a
    /// hole too small for it, so that it is fragmented.
    /// </summary>
    [TestFixture]
    public class NtfsTests
    {
        private const string Label = "NtfsTestVol";
        private static readonly DateTime SmallTime = new DateTime(2021, 6, 15, 12, 34, 56, DateTimeKind.Utc);

        private string __Dir, __Image;
        private byte[] __Small, __Big;
        private OsFileSpace __Space;
        private NtfsFileSystem __Fs;

        private static string Run(string tool, params string[] args) => TestTools.Run(tool, TestTools.Quoted(args), "ntfs-3g");

        private void Copy(string name, byte[] data, DateTime? time = null)
        {
            string src = Path.Combine(__Dir, "src");
            File.WriteAllBytes(src, data);
            if (time == null)
            {
                Run("ntfscp", "-q", __Image, src, name);
                return;
            }
            File.SetLastWriteTimeUtc(src, time.Value);
            Run("ntfscp", "-q", "-t", __Image, src, name);
        }

        private long Info(string pattern, params string[] args) =>
            long.Parse(Regex.Match(Run("ntfsinfo", args.Concat(new[] { __Image }).ToArray()), pattern).Groups[1].Value);

        [OneTimeSetUp]
        public void MakeImage()
        {
            __Dir = Path.Combine(Path.GetTempPath(), "netfstools-ntfs-" + Guid.NewGuid());
            Directory.CreateDirectory(__Dir);
            __Image = Path.Combine(__Dir, "ntfs.img");
            TestTools.MakeImage(__Image, 8 << 20, "mkntfs", TestTools.Quoted(new[] { "-F", "-q", "-Q", "-L", Label }), "ntfs-3g");

            var random = new Random(11);
            __Small = Encoding.ASCII.GetBytes("A small file: it stays resident in its MFT record.\n");
            Copy("small.txt", __Small, SmallTime);
            for (int i = 0; i < 30; i++)
                Copy($"entry{i:D2}.txt", Encoding.ASCII.GetBytes("entry " + i));

            // A 32-cluster hole and 16 free clusters at most elsewhere: a 37-cluster file can't
            // be written in one run.
            var hole = new byte[32 * 4096];
            random.NextBytes(hole);
            Copy("hole", hole);
            long free = Info(@"Free Clusters:\s*(\d+)", "-m");
            Copy("filler", new byte[(free - 16) * 4096]);
            Run("ntfstruncate", __Image, Info(@"Dumping Inode (\d+)", "-F", "hole").ToString(), "0x80", "", "0");
            __Big = new byte[150000];
            random.NextBytes(__Big);
            Copy("big.bin", __Big);

            __Space = new OsFileSpace(__Image, OsFileOpenMode.ReadOnly);
            __Fs = new NtfsFileSystem(__Space, 0, __Space.ClusterCount, "from MBR");
        }

        [OneTimeTearDown]
        public void RemoveImage()
        {
            __Space?.Dispose();
            Directory.Delete(__Dir, true);
        }

        private static Dictionary<string, IFileNameInfo> List(IFileSystem fs, IFSDirectory dir, bool fast = false) =>
            dir.EnumDirContents(fs, fast).Where(n => !n.IsAlias).ToDictionary(n => n.FileName);

        private static byte[] ReadAll(ILinearSpace space)
        {
            using var buffer = new Segment(space.Size);
            space.ReadData(0, (uint)space.Size, buffer);
            return buffer.GetByteArray();
        }

        [Test]
        public void MountsFromTheBootSectorWithTheVolumeLabel()
        {
            Assert.AreEqual(Label, __Fs.PartitionLabel);
            Assert.AreEqual(4096u, __Fs.BootSector.ClusterSize);
            Assert.AreEqual(1024u, __Fs.BootSector.MFTRecordSize);
            Assert.AreEqual(4096u, __Fs.BootSector.IndexRecordSize);
            Assert.AreEqual(__Space.ClusterCount - 1, __Fs.BootSector.NumberOfSectors);
            Assert.AreEqual(8ul, __Fs.SectorsPerCluster);
        }

        [Test]
        public void MountFallsBackToTheMftMirrorWhenMftRecordZeroIsDamaged()
        {
            string copy = Path.Combine(__Dir, "mirror.img");
            File.Copy(__Image, copy);
            using (var f = new FileStream(copy, FileMode.Open))
            {
                f.Position = (long)__Fs.BootSector.MFTlcn * 4096;
                f.WriteByte(0);
            }
            using var space = new OsFileSpace(copy, OsFileOpenMode.ReadOnly);
            var fs = new NtfsFileSystem(space, 0, space.ClusterCount, string.Empty);
            Assert.AreEqual(__Fs.BootSector.MFTMirrLcn, fs.MFT.StartCluster);
            Assert.AreEqual(Label, fs.PartitionLabel);
        }

        [Test]
        public void BootSectorIsRefusedWhenDamaged()
        {
            using var sector = new Segment(512);
            __Space.ReadClusters(0, 1, sector);
            uint tag = 0;
            Assert.AreEqual(EStructureValidationStatus.Valid, new NTFSBootSectorValidator().Validate(sector, null, ref tag));

            sector.FillZero(510, 2);
            Assert.AreEqual(EStructureValidationStatus.Invalid, new NTFSBootSectorValidator().Validate(sector, null, ref tag));
            Assert.Throws<NTFSException>(() => new NtfsFileSystem(__Space, 0, __Space.ClusterCount, sector));
        }

        [Test]
        public void ListsTheRootAndASubdirectory()
        {
            Assert.IsNotEmpty(__Fs.Root.IndexBlocks, "the root index has index allocation");
            var root = List(__Fs, __Fs.RootDirectory);
            CollectionAssert.IsSubsetOf(Enumerable.Range(0, 30).Select(i => $"entry{i:D2}.txt"), root.Keys);
            CollectionAssert.DoesNotContain(root.Keys, "$MFT");
            var small = root["small.txt"];
            Assert.AreEqual((ulong)__Small.Length, small.FileSize);
            Assert.AreEqual(SmallTime, small.ModifyTime.ToUniversalTime());
            Assert.IsFalse(small.IsDirectory);

            // The metafiles sit in the root too; the system directory shows them, hidden system files.
            var system = List(__Fs, __Fs.SystemDirectory);
            Assert.AreEqual(FileAttributes.Hidden | FileAttributes.System, system["$MFT"].Attributes & (FileAttributes.Hidden | FileAttributes.System));
            Assert.IsTrue(system["$Extend"].IsDirectory);
            var extend = List(__Fs, __Fs.DirectoryForDescriptor(system["$Extend"].Descriptor));
            CollectionAssert.IsSubsetOf(new[] { "$ObjId", "$Quota", "$Reparse" }, extend.Keys);

            // Fast mode takes the record number from the index entry instead of reading the record.
            CollectionAssert.AreEquivalent(root.Keys, List(__Fs, __Fs.RootDirectory, true).Keys);
            CollectionAssert.AreEquivalent(system.Keys, List(__Fs, __Fs.SystemDirectory, true).Keys);
        }

        [Test]
        public void ReadsResidentAndFragmentedFilesByteForByte()
        {
            var root = List(__Fs, __Fs.RootDirectory);

            var small = (NtfsFile)__Fs.FileForDescriptor(root["small.txt"].Descriptor);
            CollectionAssert.AreEqual(__Small, ReadAll(small.EnumDataStreams(__Fs.DataSpace).Single()));
            Assert.AreEqual(0, small.GetUsedClusters(null).Count, "a resident file has no clusters");

            var big = (NtfsFile)__Fs.FileForDescriptor(root["big.bin"].Descriptor);
            Assert.Greater(big.GetUsedClusters(null).Count, 1, "the file is fragmented");
            CollectionAssert.AreEqual(__Big, ReadAll(big.GetDefaultDataStreamSpace(__Fs.DataSpace)));
        }

        /// <summary>
        /// One compression unit of 16 clusters stored in 2: an LZNT1 chunk of three literals and a
        /// back-reference that repeats them to 4096 bytes, then a chunk stored as is.
        /// </summary>
        [Test]
        public void CompressedUnitReadsThroughLZNT1()
        {
            var stored = new byte[4096];
            new Random(3).NextBytes(stored);
            var data = new List<byte> { 0x05, 0xB0, 0x08, (byte)'a', (byte)'b', (byte)'c', 0xFA, 0x2F, 0xFF, 0x3F };
            data.AddRange(stored);
            var expected = Enumerable.Range(0, 4096).Select(i => (byte)"abc"[i % 3]).Concat(stored).Concat(new byte[14 * 4096]).ToArray();

            string path = Path.Combine(__Dir, "lznt1.bin");
            File.WriteAllBytes(path, data.Concat(new byte[2 * 4096 - data.Count]).ToArray());
            using var file = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
            var disk = new ClusterMultiplier(file, 8);
            var mapping = new ExtentList();
            mapping.AddMapping(0, 0, 2);
            mapping.AddMapping(2, ExtentList.NONE_CLUSTER, 14);
            CollectionAssert.AreEqual(expected, ReadAll(new ClusterLinearizer(new NTFSCompressedSpace(disk, mapping, 4, 16 * 4096))));

            // A back-reference to before the chunk's start is refused.
            data[7] = 0xFF;
            File.WriteAllBytes(path, data.Concat(new byte[2 * 4096 - data.Count]).ToArray());
            using var damaged = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
            var space = new NTFSCompressedSpace(new ClusterMultiplier(damaged, 8), mapping, 4, 16 * 4096);
            using var buffer = new Segment(16 * 4096);
            Assert.Throws<NTFSException>(() => space.ReadClusters(0, 16, buffer));
        }

        /// <summary>
        /// A unit stored as is (clusters 0..15) before the compressed unit above (16..17): a read
        /// from the middle of the first goes on into the second, decompressed.
        /// </summary>
        [Test]
        public void ReadGoesOnFromAStoredUnitIntoACompressedOne()
        {
            var disk = new byte[18 * 4096];
            new Random(5).NextBytes(disk);
            new byte[] { 0x05, 0xB0, 0x08, (byte)'a', (byte)'b', (byte)'c', 0xFA, 0x2F, 0xFF, 0x3F }.CopyTo(disk, 16 * 4096);
            Array.Clear(disk, 16 * 4096 + 10 + 4096, 4096 - 10);
            var expected = disk.Skip(8 * 4096).Take(8 * 4096).Concat(Enumerable.Range(0, 4096).Select(i => (byte)"abc"[i % 3])).Concat(disk.Skip(16 * 4096 + 10).Take(4096)).ToArray();

            string path = Path.Combine(__Dir, "units.bin");
            File.WriteAllBytes(path, disk);
            using var file = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
            var mapping = new ExtentList();
            mapping.AddMapping(0, 0, 18);
            mapping.AddMapping(18, ExtentList.NONE_CLUSTER, 14);
            using var buffer = new Segment(10 * 4096);
            new NTFSCompressedSpace(new ClusterMultiplier(file, 8), mapping, 4, 32 * 4096).ReadClusters(8, 10, buffer);
            CollectionAssert.AreEqual(expected, buffer.GetByteArray());
        }

        /// <summary>
        /// An attribute list names the records that hold a file's other attributes: 32-byte
        /// entries of type, length, lowest VCN and MFT reference (the sequence number masked off).
        /// </summary>
        [Test]
        public void AttributeListGivesRecordNumbersAndRefusesUnknownTypes()
        {
            using var list = new Segment(96);
            void Entry(int at, uint type, ulong mftRef)
            {
                Marshal.WriteInt32(list.Data, at, (int)type);
                Marshal.WriteInt16(list.Data, at + 4, 32);
                Marshal.WriteInt64(list.Data, at + 16, (long)mftRef);
            }
            Entry(0, 0x10, 0x0003_0000_0000_0040);
            Entry(32, 0x80, 0x0005_0000_0000_0042);
            var attr = new NtfsAttrListAttr(list, 0, 64);
            CollectionAssert.AreEqual(new[] { ATTR_TYPES.AT_STANDARD_INFORMATION, ATTR_TYPES.AT_DATA }, attr.Select(e => e.Type));
            CollectionAssert.AreEqual(new[] { 0x40ul, 0x42ul }, attr.Select(e => e.MftReference));

            Entry(64, 0x11, 0x43);
            Assert.Throws<NTFSException>(() => new NtfsAttrListAttr(list, 0, 96));
        }

        [Test]
        public void CheckerJobRunsToTheEnd()
        {
            var job = new NTFSCheckerJob(new BoundedClusterSpace(__Space, 0, __Space.ClusterCount), 100);
            var warnings = TestTools.RunToTheEnd(job, warningsOnly: false);
            Assert.AreEqual(2u, job.CurrentAction);
            CollectionAssert.IsEmpty(warnings);
        }

        [Test]
        public void RecordValidatorsAcceptGoodRecordsAndRefuseCorruptOnes()
        {
            var linear = new ClusterLinearizer(__Space);
            using var mft = new Segment(1024);
            linear.ReadData(__Fs.BootSector.MFTlcn * 4096, 1024, mft);
            using var indx = new Segment(4096);
            linear.ReadData(__Fs.Root.Entries.Values.Single().DetermineIndxStartCluster() * 4096, 4096, indx);

            uint tag = 0;
            Assert.AreEqual(EStructureValidationStatus.LooksLike, new MFTRecordValidator().Validate(mft, null, ref tag));
            Assert.AreEqual(EStructureValidationStatus.LooksLike, new INDXRecordValidator().Validate(indx, null, ref tag));

            // MFT: attributes offset not 8-aligned. INDX: entries offset not 8-aligned; wrong magic.
            Marshal.WriteInt32(mft.Data, 24, 0x3A);
            Assert.AreEqual(EStructureValidationStatus.Invalid, new MFTRecordValidator().Validate(mft, null, ref tag));
            Assert.AreEqual(EStructureValidationStatus.Invalid, new MFTRecordValidator().Validate(indx, null, ref tag));
            Marshal.WriteInt32(indx.Data, 24, 0x2C);
            Assert.AreEqual(EStructureValidationStatus.Invalid, new INDXRecordValidator().Validate(indx, null, ref tag));
            Assert.AreEqual(EStructureValidationStatus.Invalid, new INDXRecordValidator().Validate(mft, null, ref tag));
        }
    }
}
