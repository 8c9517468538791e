using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ATADevices.EWFImageFile;
using Common;
using Common.Hashing;
using Common.Logical;
using EWFLib.L01.Sections;
using EWFLib.Sections;
using EWFLib.L01.Sections.Categories.Sources;
using NetFSTools.Checksum;
using NUnit.Framework;

namespace EWFLib.Tests.L01
{
    /// <summary>
    /// The L01 jobs end to end: a tree of directories and files with hashes is written, the image
    /// is closed and read back through a new open.
    /// </summary>
    [TestFixture]
    internal class L01JobsTests
    {
        private static readonly DateTime __Time = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        private string __Dir;

        private string ImagePath => Path.Combine(__Dir, "files.L01");

        /// <summary>
        /// Path and content of each file; the sizes fall below, on and across the 4096-byte sector.
        /// </summary>
        private readonly Dictionary<string, byte[]> __Files = new()
        {
            ["/notes.txt"] = MakeContent(100, 1),
            ["/docs/report.bin"] = MakeContent(4096, 2),
            ["/docs/old/archive.bin"] = MakeContent(70000, 3),
            ["/docs/old/empty.txt"] = new byte[0]
        };

        [SetUp]
        public void SetUp() => __Dir = TestTools.NewFolder();

        [TearDown]
        public void TearDown()
        {
            Directory.Delete(__Dir, true);
        }

        private static byte[] MakeContent(int size, int seed)
        {
            var content = new byte[size];
            new Random(seed).NextBytes(content);
            return content;
        }

        private static Dictionary<HashType, string> Hashes(byte[] content)
        {
            using var buffer = new Segment(content.Length);
            buffer.FillFrom(content);
            return new[] { HashType.MD5, HashType.SHA1 }.ToDictionary(type => type, type =>
            {
                using var checksum = new ClientChecksum(type);
                checksum.Update(buffer, content.Length);
                return checksum.Digest();
            });
        }

        private void CreateImage(EWFCompressionLevel compression)
        {
            var parameters = new EWFImageFileCreateParams(ImagePath, 0, new Version(1, 0))
            {
                CaseNumber = "C-9",
                EvidenceNumber = "EV-3",
                ExaminerName = "Jane Roe",
                Model = "Cruzer",
                CompressionLevel = compression
            };
            using var image = EWFImageFile.CreateNew(parameters);
            var root = image.Logical.GetRootDirectory();
            root.CreateOrOpenDirectory("/docs", new EntryInfo(__Time, __Time, __Time, true));
            root.CreateOrOpenDirectory("/docs/old", new EntryInfo(__Time, __Time, __Time, true));
            foreach (var file in __Files)
            {
                using var target = root.CreateFile(file.Key, new EntryInfo(__Time, __Time, __Time, false));
                // Written in two parts, the second at the end of the first.
                var half = file.Value.Length / 2;
                Write(target, file.Value, 0, half);
                Write(target, file.Value, half, file.Value.Length - half);
                // The empty file is left without hashes.
                if (file.Value.Length > 0)
                    target.SetHashes(Hashes(file.Value));
            }

            image.Ltree.Data.Sources.Fill("EV-3", "1709294400",
                new List<L01SourceDevice> { new L01SourceDeviceDisk("sdb", "Cruzer", "SN123", "/dev/sdb", 1 << 30) });
            root.Dispose();
        }

        private static void Write(IDataSource target, byte[] content, int from, int count)
        {
            if (count == 0)
                return;
            using var buffer = new Segment(count);
            buffer.FillFrom(content.Skip(from).Take(count).ToArray());
            target.Write(buffer.Data, (uint)count, (ulong)from);
        }

        private static byte[] Read(IDataSource file)
        {
            using var buffer = new Segment(Math.Max(file.Size, 1));
            if (file.Size > 0)
                file.Read(buffer.Data, (uint)file.Size, 0);
            return buffer.GetByteArray().Take((int)file.Size).ToArray();
        }

        /// <summary>
        /// Every file of __Files reads back whole with its hashes, under its directories.
        /// </summary>
        private void AssertFilesRead(EWFImageFile image)
        {
            var root = image.Logical.GetRootDirectory();
            foreach (var file in __Files)
            {
                var target = root.OpenFile(file.Key);
                Assert.AreEqual((ulong)file.Value.Length, target.Size, file.Key);
                CollectionAssert.AreEqual(file.Value, Read(target), file.Key);
                CollectionAssert.AreEquivalent(file.Value.Length > 0 ? Hashes(file.Value) : new Dictionary<HashType, string>(), target.GetHashes(), file.Key);
            }

            var entries = image.Ltree.Data.FileEntries;
            Assert.AreEqual("1", entries.FindEntry("/docs").IsParent);
            Assert.AreEqual("1", entries.FindEntry("/docs/old").IsParent);
            Assert.AreEqual(2, entries.FindEntry("/docs/old").Entries.Size);
            Assert.AreEqual(__Time, DateTimeOffset.FromUnixTimeSeconds(long.Parse(entries.FindEntry("/docs/old/archive.bin").WrittenTimestamp)).UtcDateTime);
        }

        [Test]
        public void CreateAndReopen()
        {
            // Uncompressed here; RemoveFile writes a compressed one.
            CreateImage(EWFCompressionLevel.None);

            using var image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance, isReadOnly: true);
            Assert.AreEqual(EWFType.L01, image.Type);
            Assert.AreEqual("C-9", image.CaseNumber);
            Assert.AreEqual("Jane Roe", image.ExaminerName);
            // An L01 gets the logical main header, which has no model field.
            Assert.AreEqual("", image.Model);
            AssertFilesRead(image);
            var entries = image.Ltree.Data.FileEntries;
            CollectionAssert.AreEquivalent(
                new[] { "/notes.txt", "/docs", "/docs/report.bin", "/docs/old", "/docs/old/archive.bin", "/docs/old/empty.txt" },
                entries.GetFileNames());
            Assert.AreEqual(6, entries.EntriesCount);
            // The records give the data size before the sector padding.
            Assert.AreEqual(__Files.Values.Sum(content => content.Length), image.Ltree.Data.Records.TotalBytes);

            var source = image.Ltree.Data.Sources.GetSources().Single();
            Assert.AreEqual("sdb", source.Name);
            Assert.AreEqual("Cruzer", source.Model);
            Assert.AreEqual("SN123", source.Serial);
            Assert.AreEqual(1L << 30, source.TotalBytes);
            Assert.AreEqual("EV-3", source.EvidenceNumber);
            Assert.AreEqual(0, image.Ltree.Data.Subjects.EntriesCount);

            // Debian's libewf reads the same tree and contents.
            StringAssert.Contains("Case number:\t\tC-9", TestTools.Tool("ewfinfo", $"\"{ImagePath}\""));
            var exported = Path.Combine(__Dir, "out");
            TestTools.Tool("ewfexport", $"-q -f files -t \"{exported}\" \"{ImagePath}\"");
            foreach (var file in __Files)
                CollectionAssert.AreEqual(file.Value, File.ReadAllBytes(exported + "/LogicalEntries" + file.Key), file.Key);
        }

        [Test]
        public void RemoveFile()
        {
            CreateImage(EWFCompressionLevel.Best);

            using (var image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance))
            {
                var root = image.Logical.GetRootDirectory();
                root.RemoveFile(root.OpenFile("/docs/report.bin"));
                root.RemoveFile(root.OpenFile("/notes.txt"));
                root.Dispose();
            }

            __Files.Remove("/docs/report.bin");
            __Files.Remove("/notes.txt");
            using (var image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance, isReadOnly: true))
            {
                Assert.IsNull(image.Ltree.Data.FileEntries.FindEntry("/docs/report.bin"));
                Assert.IsNull(image.Ltree.Data.FileEntries.FindEntry("/notes.txt"));
                Assert.Throws<Exceptions.EWFException>(() => image.Logical.GetRootDirectory().OpenFile("/notes.txt"));
                AssertFilesRead(image);
            }

            StringAssert.DoesNotContain("report.bin", TestTools.Tool("ewfinfo", $"\"{ImagePath}\""));
        }

        /// <summary>
        /// A directory's container takes the same path from the root to create a file as to open it.
        /// </summary>
        [Test]
        public void CreateFileThroughDirectory()
        {
            var content = __Files["/docs/report.bin"];
            using var image = EWFImageFile.CreateNew(new EWFImageFileCreateParams(ImagePath, 0, new Version(1, 0)));
            var docs = image.Logical.GetRootDirectory().CreateOrOpenDirectory("/docs", new EntryInfo(__Time, __Time, __Time, true));
            using (var target = docs.CreateFile("/docs/report.bin", new EntryInfo(__Time, __Time, __Time, false)))
                Write(target, content, 0, content.Length);
            CollectionAssert.AreEqual(content, Read(docs.OpenFile("/docs/report.bin")));
        }

        [Test]
        public void LtreeSectionRefusesAlteredData()
        {
            var ds = new ByteBufferDataSource(new MemoryStream());
            var section = new EWFLtreeSection(0, 0, 0);
            section.Data.Records.TotalBytes = 1234;
            section.Data.FileEntries.CreateEntry("/a.txt", new EntryInfo(__Time, __Time, __Time, false));
            section.Write(new EWFFileIo(ds, new EWFBufferPool(), EWFType.L01));

            var read = new EWFLtreeSection(0, 0, 0);
            read.Read(new EWFFileIo(ds, new EWFBufferPool(), EWFType.L01));
            Assert.AreEqual(1234, read.Data.Records.TotalBytes);
            Assert.IsNotNull(read.Data.FileEntries.FindEntry("/a.txt"));

            // One character of the tree text changed after the header's MD5 was taken.
            ds.Buffer.Position = EWFSection.SECTION_DESCRIPTOR_SIZE + LtreeHeader.SIZE + 2;
            ds.Buffer.WriteByte((byte)'7');
            Assert.Throws<InvalidDataException>(() => new EWFLtreeSection(0, 0, 0).Read(new EWFFileIo(ds, new EWFBufferPool(), EWFType.L01)));
        }
    }
}
