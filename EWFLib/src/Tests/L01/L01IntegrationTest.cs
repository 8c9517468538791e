/*
 * Exercises L01 images end to end through EWFImageFile. Some tests open a stored sample to list
 * entries, read file content and inspect extents. Others create new images in the temp folder,
 * write files through the root directory of the logical view, and read them back to check contents
 * by MD5 or SHA1, the compression level, stored hashes and path rules. Every created image uses
 * the same temp file name, so each test overwrites the previous one. Buffers come from
 * AllocateZeros and are filled with a constant byte where data is written, and digests come from
 * CalculateChecksum.
 */
namespace EWFLib.Tests.L01;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ATADevices;

using Common;
using Common.Hashing;
using Common.Logical;

using EWFLib.L01;

using NetFSTools.Checksum;

using NUnit.Framework;
using NUnit.Framework.Internal;

internal class L01IntegrationTest
{
    [Test, Category("NeedsAbsentData")]
    public void OpenEnCaseL01()
    {
        var image = EWFImageFile.OpenExisting(Path.Combine("..", "..", "Tests", "L01", "2files.L01"), EmptyLongOperation.Instance);

        // GetFileNames enumerates the ltree file entries, and the sample is expected to yield
        // three names.
        var fileNamesCount = image.Ltree.Data.FileEntries.GetFileNames().Count();
        Assert.That(fileNamesCount, Is.EqualTo(3));
    }

    [Test, Category("NeedsAbsentData")]
    public void ReadFileFromL01()
    {
        var image = EWFImageFile.OpenExisting(Path.Combine("..", "..", "Tests", "L01", "2files.L01"), EmptyLongOperation.Instance);
        var root = image.Logical.GetRootDirectory();
        IDataSource file = (IDataSource)root.OpenFile("/HashSets.json");

        // The buffer is sized from the file's reported size, so a single Read at offset 0 fetches
        // the whole file before hashing.
        var buffer = AllocateZeros((int)file.Size);
        file.Read(buffer.Data, (uint)buffer.Size, 0);
        var checksum = CalculateChecksum(buffer, HashType.EWF_HASH_TYPE_MD5);

        Assert.That(checksum, Is.EqualTo("ddcfdc20c05afe3f6b6b4232dad5f85c"));
    }

    [Test, Category("NeedsAbsentData")]
    [TestCase("/HashSets.json")]
    [TestCase("/3_APPLE SSD SD0128F_A222821_1330AE402953/FillOrErase0.csv")]
    public void ReadBinaryExtents(string path)
    {
        var image = EWFImageFile.OpenExisting(Path.Combine("..", "..", "Tests", "L01", "2files.L01"), EmptyLongOperation.Instance);

        // The null-conditional makes a missing entry yield null, which the next assertion reports
        // instead of a null reference exception.
        var extents = image.Ltree.Data.FileEntries.FindEntry(path)?.BinaryExtents;

        Assert.That(extents, Is.Not.Null);
        Assert.That(extents.Count(), Is.EqualTo(1));
    }

    [Test]
    public void CreateAndVerifyEmptyL01()
    {
        var filePath = Path.Combine(Path.GetTempPath(), "test.l01");

        using (EWFImageFile.CreateNew(this.CreateParameters(filePath)))
        {
            // L01 file is created by disposing the L01 image object.
        }

        var image = EWFImageFile.OpenExisting(filePath, EmptyLongOperation.Instance);

        Assert.AreEqual(EWFType.L01, image.Type);
        Assert.AreEqual(0, image.SegmentSize);
    }

    [Test]
    public void CreateReopenAndVerifySingleFileL01()
    {
        var filePath = Path.Combine(Path.GetTempPath(), "test.l01");
        var buffer = this.AllocateZeros(66);
        buffer.FillValue(17);
        var expected = new List<string>
        {
          "/HashSets.json",
          "/vasa.txt"
        };

        // Each file is disposed before the next is created, and the image is disposed before
        // reopening, so all data is written out before it is read back.
        using (var image = EWFImageFile.CreateNew(this.CreateParameters(filePath)))
        {
            foreach (var fileName in expected)
            {
                using (var file = image.Logical.GetRootDirectory().CreateFile(fileName, this.__FileParams))
                {
                    file.Write(buffer.Data, (uint)buffer.Size, 0);
                }
            }
        }

        using (var image = EWFImageFile.OpenExisting(filePath, EmptyLongOperation.Instance))
        {
            // Both files were written from the same 66 bytes of value 17, so each must read back
            // equal to that buffer.
            var bufferContent = buffer.GetByteArray();
            foreach (var fileName in expected)
            {
                var ds = (IDataSource)image.Logical.GetRootDirectory().OpenFile(fileName);
                var actual = this.AllocateZeros((int)ds.Size);
                ds.Read(actual.Data, (uint)actual.Size, 0);
                Assert.That(actual.GetByteArray(), Is.EqualTo(bufferContent));
            }

            Assert.AreEqual(EWFType.L01, image.Type);
            Assert.AreEqual(0, image.SegmentSize);
            Assert.IsTrue(image.MediaSize != 0);
        }
    }

    /// <summary>
    /// Sizes run from one byte to past 8 KiB, with cases on each side of 4096 and of 8092.
    /// </summary>
    [Test]
    [TestCase(1)]
    [TestCase(512)]
    [TestCase(4095)]
    [TestCase(4096)]
    [TestCase(8092)]
    [TestCase(8093)]
    public void WriteAndReadFileWithDifferentSizeFromL01(int bufferSize)
    {
        var filePath = Path.Combine(Path.GetTempPath(), "test.l01");
        var buffer = this.AllocateZeros(bufferSize);
        buffer.FillValue(17);
        var checksum = CalculateChecksum(buffer, HashType.EWF_HASH_TYPE_MD5);

        using (var image = EWFImageFile.CreateNew(this.CreateParameters(filePath)))
        {
            L01LogicalFacade l01 = image.Logical;
            var filePathToWrite = "/Vasa.json";

            using (var file = l01.GetRootDirectory().CreateFile(filePathToWrite, this.__FileParams))
            {
                file.Write(buffer.Data, (uint)buffer.Size, 0);
            }

            // The file is opened and read while the image is still open, without disposing and
            // reopening the image.
            var ds = (IDataSource)l01.GetRootDirectory().OpenFile(filePathToWrite);
            var readBack = this.AllocateZeros((int)ds.Size);
            ds.Read(readBack.Data, (uint)readBack.Size, 0);
            Assert.That(CalculateChecksum(readBack, HashType.EWF_HASH_TYPE_MD5), Is.EqualTo(checksum));
        }
    }

    [Test]
    public void WriteAndReadCompressedFile()
    {
        var filePath = Path.Combine(Path.GetTempPath(), "test.l01");
        var buffer = this.AllocateZeros(4096);
        buffer.FillValue(17);
        var checksum = CalculateChecksum(buffer, HashType.EWF_HASH_TYPE_MD5);
        var expectedCompressionLevel = EWFCompressionLevel.Fast;

        var parameters = this.CreateParameters(filePath);
        // The level is set before CreateNew so the image is created with it, and the test then
        // checks both the round trip and that the image reports this level.
        parameters.CompressionLevel = expectedCompressionLevel;

        using (var image = EWFImageFile.CreateNew(parameters))
        {
            L01LogicalFacade l01 = image.Logical;
            var filePathToWrite = "/Vasa.json";
            using (var file = l01.GetRootDirectory().CreateFile(filePathToWrite, this.__FileParams))
            {
                file.Write(buffer.Data, (uint)buffer.Size, 0);
            }

            var ds = (IDataSource)l01.GetRootDirectory().OpenFile(filePathToWrite);
            var readBack = this.AllocateZeros((int)ds.Size);
            ds.Read(readBack.Data, (uint)readBack.Size, 0);
            Assert.That(CalculateChecksum(readBack, HashType.EWF_HASH_TYPE_MD5), Is.EqualTo(checksum));
            Assert.That(image.CompressionLevel, Is.EqualTo(expectedCompressionLevel));
        }
    }

    [Test]
    public void CreateFilesWithHashesAndVerifyThem()
    {
        var filePath = Path.Combine(Path.GetTempPath(), "test.l01");
        var buffer = this.AllocateZeros(4096);
        buffer.FillValue(17);
        var expectedMD5 = CalculateChecksum(buffer, HashType.EWF_HASH_TYPE_MD5);
        var expectedSHA1 = CalculateChecksum(buffer, HashType.EWF_HASH_TYPE_SHA1);

        using (var image = EWFImageFile.CreateNew(this.CreateParameters(filePath)))
        {
            // SetHashes is called after Write and before Dispose, and the ltree entry is checked
            // while the image is still open.
            var targetFile = image.Logical.GetRootDirectory().CreateFile("/HashSets.json", this.__FileParams);
            targetFile.Write(buffer.Data, (uint)buffer.Size, 0);
            targetFile.SetHashes(new Dictionary<HashType, string>
            {
              { HashType.EWF_HASH_TYPE_MD5, expectedMD5 },
              { HashType.EWF_HASH_TYPE_SHA1, expectedSHA1 }
            });
            targetFile.Dispose();

            var file = image.Ltree.Data.FileEntries.FindEntry("/HashSets.json");
            Assert.That(file.MD5, Is.EqualTo(expectedMD5));
            Assert.That(file.SHA1, Is.EqualTo(expectedSHA1));
        }
    }

    [Test]
    [TestCase("notCreatedParentDirectory/HashSets.json")]
    [TestCase("/notCreatedParentDirectory/HashSets.json")]
    public void CannotCreateFileWhenParentDirectoryIsNotCreated(string filePaths)
    {
        var filePath = Path.Combine(Path.GetTempPath(), "test.l01");

        using (var l01 = EWFImageFile.CreateNew(this.CreateParameters(filePath)))
        {
            // Both the relative and the absolute form of a path whose parent directory was never
            // created must be rejected.
            Assert.Throws<InvalidOperationException>(() => l01.Logical.GetRootDirectory().CreateFile(filePaths,
                this.__FileParams));

            // Summing every entry's size from the root, with a missing size counted as 0, shows
            // that the failed call stored no file data.
            Assert.That(l01.Ltree.Data.FileEntries.RootEntry.Collect("").Sum(entry => entry.Item2.Size ?? 0),
                Is.EqualTo(0));
        }
    }

    private ATADevices.EWFImageFile.EWFImageFileCreateParams CreateParameters(string path) =>
        new(path, 65536, new Version("0.0"));

    /// <summary>
    /// Created once per test instance, so every file in a test gets the same UTC time for all three
    /// timestamps.
    /// </summary>
    private readonly EntryInfo __FileParams = CreateFileParamsAtCurrentTime();

    private static EntryInfo CreateFileParamsAtCurrentTime()
    {
        var now = DateTime.UtcNow;

        return new EntryInfo(now, now, now, false);
    }

    /// <summary>
    /// The segment is zero-filled right after allocation, so bytes that a read does not reach
    /// compare as zero.
    /// </summary>
    private Segment AllocateZeros(int size)
    {
        var segment = new Segment((uint)size);

        segment.FillZero();

        return segment;
    }

    /// <summary>
    /// The whole segment is fed to the checksum in one Update, and Digest returns the string that
    /// is compared with expected values.
    /// </summary>
    private static string CalculateChecksum(Segment segment, HashType digestType)
    {
        var checksum = new ClientChecksum(digestType);
        checksum.Update(segment, (int)segment.Size);

        return checksum.Digest();
    }
}
