using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ATADevices.EWFImageFile;
using Common;
using NUnit.Framework;

namespace EWFLib.Tests
{
    /// <summary>
    /// The E01 jobs end to end, each image checked with Debian's libewf tools (ewf-tools).
    /// </summary>
    [TestFixture]
    internal class EWFJobsTests
    {
        private string __Dir;

        private string ImagePath => Path.Combine(__Dir, "image.E01");

        [SetUp]
        public void SetUp() => __Dir = TestTools.NewFolder();

        [TearDown]
        public void TearDown()
        {
            Directory.Delete(__Dir, true);
        }

        /// <summary>
        /// 2 MiB of random bytes, then 1 MiB of zeros that compresses well.
        /// </summary>
        private static byte[] MakeData()
        {
            var data = new byte[3 << 20];
            new Random(2026).NextBytes(data);
            Array.Clear(data, 2 << 20, 1 << 20);
            return data;
        }

        private static EWFImageFileCreateParams CreateParams(string path, EWFCompressionLevel compression, ulong segmentSize)
        {
            return new EWFImageFileCreateParams(path, 0, new Version(1, 0))
            {
                CaseNumber = "C-42",
                Description = "usb stick",
                EvidenceNumber = "EV-7",
                ExaminerName = "Jane Roe",
                Notes = "seized",
                Model = "Cruzer",
                Serial = "SN123",
                SectorsPerChunk = 64,
                CompressionLevel = compression,
                SegmentSize = segmentSize
            };
        }

        private static void Write(EWFImageFile image, byte[] data, int from, int count)
        {
            using var buffer = new Segment(count);
            buffer.FillFrom(data.Skip(from).Take(count).ToArray());
            Assert.AreEqual(count, image.WriteData(buffer, (ulong)from, (uint)count));
        }

        private static byte[] ReadAll(EWFImageFile image)
        {
            using var buffer = new Segment(image.MediaSize);
            image.ReadData(buffer, 0, (uint)image.MediaSize);
            return buffer.GetByteArray();
        }

        [Test]
        public void CreateWithCaseMetadataInSegments([Values(EWFCompressionLevel.None, EWFCompressionLevel.Best)] EWFCompressionLevel compression)
        {
            var data = MakeData();
            using (var image = EWFImageFile.CreateNew(CreateParams(ImagePath, compression, 1 << 20)))
            {
                Write(image, data, 0, data.Length);
                image.Md5Hash = MD5.Create().ComputeHash(data);
            }

            Assert.Greater(Directory.GetFiles(__Dir, "image.E0?").Length, 1);
            string info = TestTools.Tool("ewfinfo", $"\"{ImagePath}\"");
            foreach (var value in new[] { "C-42", "usb stick", "EV-7", "Jane Roe", "seized" })
                StringAssert.Contains(value, info);
            TestTools.Tool("ewfverify", $"-q \"{ImagePath}\"");
        }

        [Test]
        public void OpenAndRead([Values(false, true)] bool madeByEwfacquire)
        {
            var data = MakeData();
            var md5 = MD5.Create().ComputeHash(data);
            if (madeByEwfacquire)
            {
                var raw = Path.Combine(__Dir, "source.raw");
                File.WriteAllBytes(raw, data);
                TestTools.Tool("ewfacquire", $"-u -q -c best -S 1MiB -C C-42 -D \"usb stick\" -E EV-7 -e \"Jane Roe\" -N seized -t \"{Path.Combine(__Dir, "image")}\" \"{raw}\"");
            }
            else
            {
                using var image = EWFImageFile.CreateNew(CreateParams(ImagePath, EWFCompressionLevel.Best, 1 << 20));
                Write(image, data, 0, data.Length);
                image.Md5Hash = md5;
            }

            using (var image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance, isReadOnly: true))
            {
                Assert.AreEqual((ulong)data.Length, image.MediaSize);
                CollectionAssert.AreEqual(data, ReadAll(image));
                Assert.AreEqual(new[] { "C-42", "usb stick", "EV-7", "Jane Roe", "seized" },
                    new[] { image.CaseNumber, image.Description, image.EvidenceNumber, image.ExaminerName, image.Notes });
                CollectionAssert.AreEqual(md5, image.Md5Hash);
            }
        }

        [Test]
        public void RepairFromSaveThenResume([Values(EWFCompressionLevel.None, EWFCompressionLevel.Best)] EWFCompressionLevel compression)
        {
            var data = MakeData();
            const int saved = 1 << 20;
            var savePath = Path.Combine(__Dir, EWFChunksOffsetsSaveFile.EWF_CHUNKS_OFFSETS_BINARY_FILE_NAME);
            var image = EWFImageFile.CreateNew(CreateParams(ImagePath, compression, 0));
            Write(image, data, 0, saved);
            image.Flush();
            EWFChunksOffsetsSaveFile.SerializeSave(savePath, image.GetEWFSave(saved));
            // The write after the save point does not finish: the handles close with no finalizing.
            Write(image, data, saved, 100_000);
            image.VeryDangerousCloseFileHandles();

            using (image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance))
            {
                Assert.IsTrue(image.IsCorrupt);
                image.Repair(EWFChunksOffsetsSaveFile.DeserializeSave(savePath));
            }
            using (image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance))
            {
                Assert.AreEqual((ulong)saved, image.MediaSize);
                Write(image, data, saved, data.Length - saved);
                image.Md5Hash = MD5.Create().ComputeHash(data);
            }

            TestTools.Tool("ewfverify", $"-q \"{ImagePath}\"");
            using (image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance, isReadOnly: true))
                CollectionAssert.AreEqual(data, ReadAll(image));
        }

        /// <summary>
        /// The image verifies with ewfverify, and ewfexport gives back the data.
        /// </summary>
        private void AssertVerifiesAndExports(byte[] data)
        {
            TestTools.Tool("ewfverify", $"-q \"{ImagePath}\"");
            var exported = Path.Combine(__Dir, "export");
            TestTools.Tool("ewfexport", $"-u -q -f raw -t \"{exported}\" \"{ImagePath}\"");
            CollectionAssert.AreEqual(data, File.ReadAllBytes(exported + ".raw"));
        }

        [Test]
        public void ChunkLargerThanTheWriteCache()
        {
            var data = MakeData();
            var parameters = CreateParams(ImagePath, EWFCompressionLevel.None, 0);
            // 4 MiB chunks: one chunk is larger than the cache's 2 MiB buffer.
            parameters.SectorsPerChunk = 8192;
            using (var image = EWFImageFile.CreateNew(parameters))
            {
                Write(image, data, 0, data.Length);
                image.Md5Hash = MD5.Create().ComputeHash(data);
            }
            AssertVerifiesAndExports(data);
        }

        [Test]
        public void ResumeWithLessThanAChunkLeftInTheSegment()
        {
            var data = MakeData();
            // E01 ends in the middle of a chunk, with less than a chunk of room left below 1 MiB.
            const int first = 1_013_040;
            using (var image = EWFImageFile.CreateNew(CreateParams(ImagePath, EWFCompressionLevel.None, 1 << 20)))
                Write(image, data, 0, first);
            using (var image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance, segmentSize: 1 << 20))
            {
                Write(image, data, first, data.Length - first);
                image.Md5Hash = MD5.Create().ComputeHash(data);
            }
            AssertVerifiesAndExports(data);
        }

        [Test]
        public void ReadErrorsAndHashesStored()
        {
            var data = MakeData();
            var md5 = MD5.Create().ComputeHash(data);
            var sha1 = SHA1.Create().ComputeHash(data);
            using (var image = EWFImageFile.CreateNew(CreateParams(ImagePath, EWFCompressionLevel.None, 0)))
            {
                Write(image, data, 0, data.Length);
                image.AppendWriteError(8, 4);
                image.AppendWriteError(100, 2);
                image.Md5Hash = md5;
                image.Sha1Hash = sha1;
            }

            using (var image = EWFImageFile.OpenExisting(ImagePath, EmptyLongOperation.Instance, isReadOnly: true))
            {
                Assert.AreEqual(2, image.WriteErrorsCounts);
                CollectionAssert.AreEqual(new[] { Tuple.Create(8u, 4u), Tuple.Create(100u, 2u) }, image.WriteErrors);
                CollectionAssert.AreEqual(md5, image.Md5Hash);
                CollectionAssert.AreEqual(sha1, image.Sha1Hash);
            }
            string info = TestTools.Tool("ewfinfo", $"\"{ImagePath}\"");
            StringAssert.Contains(Helper.ConvertByteArrayToHexString(sha1).Replace(" ", "").ToLowerInvariant(), info);
            StringAssert.Contains("at sector(s): 100 - 101", info);
        }

        [Test]
        public void CreateByPathWithoutDirectory()
        {
            var data = MakeData();
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = __Dir;
            try
            {
                using (var image = EWFImageFile.CreateNew(CreateParams("image.E01", EWFCompressionLevel.None, 1 << 20)))
                    Write(image, data, 0, data.Length);
                using (var image = EWFImageFile.OpenExisting("image.E01", EmptyLongOperation.Instance, isReadOnly: true))
                    CollectionAssert.AreEqual(data, ReadAll(image));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}
