/*
 * Tests Aff4Adapter by writing images to one shared path, reopening them and checking their
 * metadata, stored hashes and content. OnRange splits a byte range into chunks and passes each
 * chunk to a write or read action. Each action also feeds an MD5, so the hash of the written data
 * can be stored in the image and later compared with the hash of the data read back.
 * CreateOpenWrite and CreateParams drive the writing side, and ReadAff4 and VerifyAff4 drive the
 * checking side. Every test reuses FILE_PATH, and Teardown removes that file after each test.
 */
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Common;

namespace Aff4.Tests
{
    [TestFixture]
    public class Aff4AdapterTest
    {
        /// <summary>
        /// Relative path, so it resolves against the test run's working directory. The same file is
        /// shared by every test.
        /// </summary>
        private static readonly string FILE_PATH = Path.Combine("Torvirix", "Sample.aff4");

        [TearDown]
        public void Teardown()
        {
            // Deletion errors are swallowed so cleanup never fails a test, including tests that
            // never created the file.
            try
            {
                File.Delete(FILE_PATH);
            }
            catch (Exception)
            {
                // ignored
            }

        }

        /// <summary>
        /// сбрасывает md5 и возвращает хеш в виде строки
        /// </summary>
        private static string GetHashFromDigest(MD5 digest)
        {
            // Finalizes with an empty block so Hash becomes available. Call it once per digest,
            // after all data has been fed in.
            digest.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Helper.FormatHexString(Helper.ConvertByteArrayToHexString(digest.Hash, true), "");
        }

        /// <summary>
        /// Expected hashes of the reference image. SetHashesTest also uses them as arbitrary values
        /// to check a round trip through the container.
        /// </summary>
        private readonly Aff4ImageStreamHashes __ReferenceHashes = new(
            @"fbac22cca549310bc5df03b7560afcf490995fbb",
            @"ab2a60618a6812269f4f349e0cace7a8815d29f7f15942da499d2e15c03588e9",
            @"647e8757719a76e9881003e0eaaa191993352bc4614dea7474698c694936b1e04bd3fa3e72e59724e97d826b0e108060cd61a8feeba0e86d75083bfc5172b5d5",
            @"d5825dc1152a42958c8219ff11ed01a3",
            @"042ab10e686b199d5e7c5f5fc27b8e1572d846abacca6d0c0028b289753496264365d1e21c1fdb92c8a22bd4bac05d5ee20a3345d281fee9fbdd3ff3387486d2");

        private class CreateParams
        {
            public static Aff4Metadata CreateDefaultMetadataWithCompression(
                Aff4CompressionLevel aff4Compression = Aff4CompressionLevel.LZ4)
            {
                return new Aff4Metadata(
                    "один два три четыре",
                    "один два три четыре",
                    "один два три четыре",
                    "один два три четыре",
                    "один два три четыре",
                    "один два три четыре",
                    "один два три четыре",
                    "один два три четыре",
                    512,
                    1000,
                    aff4Compression);
            }

            /// <summary>
            /// Offset added to every chunk offset, which lets a second call continue writing where
            /// an earlier call stopped.
            /// </summary>
            public long StartOffset = 0;
            public int WriteSize = 2 * 1024 * 1024;
            public bool Create = true;
            /// <summary>
            /// Metadata is used only when Create is true. OpenExisting keeps whatever metadata the
            /// file already holds.
            /// </summary>
            public Aff4Metadata Metadata = CreateDefaultMetadataWithCompression();
            /// <summary>
            /// Each CreateParams gets its own MD5 unless a test passes a shared one, as ResumeTest
            /// does to hash two writing sessions together.
            /// </summary>
            public MD5 Digest = MD5.Create();
            public bool WriteHash = false;
        }

        private void CreateOfSize(long toWrite, Aff4CompressionLevel compressionLevel)
        {
            // WriteHash is set so the image stores the MD5 that VerifyAff4 later compares against.
            CreateOpenWrite(toWrite, new CreateParams { WriteHash = true, Metadata = CreateParams.CreateDefaultMetadataWithCompression(compressionLevel) });
        }

        private static void CreateOpenWrite(long toWrite, CreateParams p)
        {
            // Disposal at the end of the method comes after SetImageStreamHashes, so the hashes
            // are set while the image is still open.
            using var stream = p.Create ? Aff4Adapter.CreateNew(FILE_PATH, p.Metadata) : Aff4Adapter.OpenExisting(FILE_PATH);
            // A single 2 MiB random buffer is written at every chunk offset. Each chunk repeats
            // the leading bytes of this buffer.
            var segment = new Segment(2 * 1024 * 1024);
            segment.FillRandomly();

            OnRange(CreateWriteAction(stream, segment, p.Digest), toWrite, p.WriteSize, p.StartOffset);

            if (!p.WriteHash)
                return;

            var referenceHash = GetHashFromDigest(p.Digest);
            // Only the fourth slot is filled. That is the value VerifyAff4 reads back as
            // Hashes.MD5, and the other hash slots stay null.
            stream.SetImageStreamHashes(new Aff4ImageStreamHashes(null, null, null, referenceHash, null));
        }

        [Test, Ignore("Возможность одновременного чтения-записи без закрытия мы заблокировали в 4.17")]
        public void WriteReadWithoutClosing()
        {
            var digest = MD5.Create();
            using (var stream = Aff4Adapter.CreateNew(FILE_PATH, CreateParams.CreateDefaultMetadataWithCompression(Aff4CompressionLevel.LZ4)))
            {
                // Both buffers are 512 bytes. The write and the read feed the same digest, and the
                // comparison checks the bytes read back from the still-open adapter.
                var buffer = new Segment(512);
                var buffer2 = new Segment(512);
                buffer.FillRandomly();

                CreateWriteAction(stream, buffer, digest).Invoke(0, 512);
                CreateReadAction(stream, buffer2, digest).Invoke(0, 512);

                Helper.CompareMemory(buffer.Data, buffer2.Data, 512);
            }
        }

        [Test]
        public void SmallFileTest()
        {
            new List<Aff4CompressionLevel> {
                Aff4CompressionLevel.STORED,
                Aff4CompressionLevel.DEFLATE,
                Aff4CompressionLevel.SNAPPY,
                Aff4CompressionLevel.LZ4,
            }.ForEach(compression =>
            {
                // Each size recreates the image at the same path with the current compression.
                // Sizes 1 and 512 are both smaller than one 2 MiB chunk.
                CreateOfSize(1, compression);
                VerifyAff4(compression);
                CreateOfSize(512, compression);
                VerifyAff4(compression);
            });

        }

        [Test]
        public void EmptyMetadata()
        {
            // Default metadata is written and must come back unchanged. WriteHash stays false
            // here, so no hash is stored.
            Aff4Metadata md = default;
            CreateOpenWrite(1, new CreateParams { Metadata = md });

            using var aff = Aff4Adapter.OpenExisting(FILE_PATH);
            Assert.AreEqual(md, aff.Metadata);
        }

        [Test]
        public void SetHashesTest()
        {
            using (var img = Aff4Adapter.CreateNew(FILE_PATH, default))
            {
                // A zero-length image would hold nothing to hash, so 512 bytes are written before
                // the hashes are set.
                img.Write(new Segment(512), 512, 0);
                img.SetImageStreamHashes(__ReferenceHashes);
            }

            using var aff = Aff4Adapter.OpenExisting(FILE_PATH);
            Assert.AreEqual(__ReferenceHashes, aff.Hashes);
        }

        [Test]
        public void MaxMetadataLength()
        {
            // Every field is filled to its declared maximum with a non-ASCII character, and a
            // 1-byte image must still round-trip with identical metadata and data hash.
            var md = new Aff4Metadata(
                new string('д', Aff4Metadata.MAX_EVIDENCE_NUMBER),
                new string('д', Aff4Metadata.MAX_EXAMINER_NAME),
                new string('д', Aff4Metadata.MAX_CASE_NAME),
                new string('д', Aff4Metadata.MAX_CASE_DESCRIPTION),
                new string('д', Aff4Metadata.MAX_DISK_MODEL),
                new string('д', Aff4Metadata.MAX_DISK_SERIAL),
                new string('д', Aff4Metadata.MAX_DISK_INTERFACE),
                new string('д', Aff4Metadata.MAX_DISK_NAME),
                512, 1000, Aff4CompressionLevel.ZLIB);

            var md5Create = MD5.Create();
            var md5Read = MD5.Create();

            CreateOpenWrite(1, new CreateParams
            {
                Metadata = md,
                Digest = md5Create
            });

            ReadAff4(FILE_PATH, md5Read, adapter => Assert.AreEqual(md, adapter.Metadata));
            Assert.AreEqual(GetHashFromDigest(md5Create), GetHashFromDigest(md5Read));
        }

        [Test]
        public void TooLongMetadataIsRefused()
        {
            // A 51-character evidence number must be rejected. The exception must name that field,
            // and the file must not exist afterwards.
            var md = new Aff4Metadata(new string('д', 51), "", "", "", "", "", "", "", 512, 1000, Aff4CompressionLevel.ZLIB);

            var e = Assert.Throws<Aff4MetadataTooLongException>(() => Aff4Adapter.CreateNew(FILE_PATH, md));
            Assert.AreEqual(Aff4MetadataField.EvidenceNumber, e.Field);
            Assert.IsFalse(File.Exists(FILE_PATH));
        }

        [Test]
        public void OpenNotAContainer()
        {
            var path = Path.GetTempFileName();
            // One hundred zero bytes do not form a container, so opening them must raise
            // IOException.
            File.WriteAllBytes(path, new byte[100]);
            Assert.Throws<IOException>(() => Aff4Adapter.OpenExisting(path));
            File.Delete(path);
        }

        [Test, Category("NeedsAbsentData")]
        public void BigFileTest()
        {
            // 0x80000000 is 2,147,483,648 bytes, one more than int.MaxValue, so offsets go past
            // the int range. OnRange makes 1024 write calls of 2 MiB each.
            CreateOfSize(0x80000000, Aff4CompressionLevel.LZ4);
            VerifyAff4(Aff4CompressionLevel.LZ4);
        }

        void WriteWithGapsAndVerify(int bufferSize)
        {
            var digest = MD5.Create();
            string originHash;
            using (var stream = Aff4Adapter.CreateNew(FILE_PATH, CreateParams.CreateDefaultMetadataWithCompression()))
            {
                var bufferData = new Segment(bufferSize);
                var writeData = CreateWriteAction(stream, bufferData, digest);

                var bufferZero = new Segment(bufferSize);
                bufferZero.FillZero();
                // Data is 0xff and gaps are zeros, so a gap read back as anything other than zeros
                // changes the hash. The layout for size n is data at [0,n), gap at [n,2n), data at
                // [2n,3n) and gap at [3n,4n).
                bufferData.FillValue(0xff);

                //first buffer
                writeData(0, (long)bufferData.Size);

                //second buffer
                stream.WriteGap((long)bufferZero.Size, (long)bufferData.Size);
                // The digest is fed zeros for the gap, because reading a gap back must yield
                // zeros.
                digest?.TransformBlock(Helper.GetByteArray(bufferZero), 0, (int)bufferZero.Size, Helper.GetByteArray(bufferZero), 0);
                writeData((long)(bufferData.Size + bufferZero.Size), (long)bufferData.Size);

                //third buffer
                stream.WriteGap((long)bufferZero.Size, (long)bufferData.Size * 2 + (long)bufferZero.Size);
                // The trailing gap ends the image, so the hash match also requires Size to be 4n.
                // With n = 512 the reader must return 2048 bytes.
                digest?.TransformBlock(Helper.GetByteArray(bufferZero), 0, (int)bufferZero.Size, Helper.GetByteArray(bufferZero), 0);
            }
            //at this point we fully complete our imaginary aff4 file
            originHash = GetHashFromDigest(digest);

            VerifyAff4(originHash);
        }

        [Test]
        public void GapsTest()
        {
            // Sizes of 1, 512 and 1000 bytes, plus sizes around 1 MiB and 2 MiB, put the gap edges
            // at both odd and aligned offsets.
            WriteWithGapsAndVerify(1);
            WriteWithGapsAndVerify(512);
            WriteWithGapsAndVerify(1000);
            WriteWithGapsAndVerify(1024 * 1024);
            WriteWithGapsAndVerify(1024 * 1024 + 1);
            WriteWithGapsAndVerify(2 * 1024 * 1024);
        }

        [Test]
        public void OverwriteTest()
        {
            CreateOfSize(10 * 1024 * 1024, Aff4CompressionLevel.LZ4);
            VerifyAff4(Aff4CompressionLevel.LZ4);
            // The existing file is reopened and 10 MiB of new random data is written over it with
            // a fresh digest. Verification passes only if the read-back data matches the new hash,
            // which means the new data replaced the old data.
            CreateOpenWrite(10 * 1024 * 1024, new CreateParams { WriteHash = true, Create = false });
            VerifyAff4(Aff4CompressionLevel.LZ4);
        }

        [Test]
        public void ResumeTest()
        {
            var digest = MD5.Create();

            // 130,023,425 bytes is 62 chunks of 2,097,152 bytes plus a 1-byte chunk, so the first
            // session ends on an unaligned offset. The second session starts at that offset,
            // shares the digest and stores the MD5 of both halves.
            CreateOpenWrite(130023425, new CreateParams { Digest = digest });
            CreateOpenWrite(130023425, new CreateParams { Digest = digest, StartOffset = 130023425, Create = false, WriteHash = true });

            VerifyAff4(Aff4CompressionLevel.LZ4);
        }

        [Test]
        public void ResumeWithGapTest()
        {
            var digest = MD5.Create();
            CreateOpenWrite(1000, new CreateParams { Digest = digest });

            // The reopened image is finished with a gap alone, so the stored MD5 covers its zeros.
            using (var stream = Aff4Adapter.OpenExisting(FILE_PATH))
            {
                stream.WriteGap(512, 1000);
                // The null output buffer means TransformBlock only hashes the input and copies
                // nothing.
                digest.TransformBlock(new byte[512], 0, 512, null, 0);
                stream.SetImageStreamHashes(new Aff4ImageStreamHashes(null, null, null, GetHashFromDigest(digest), null));
            }

            VerifyAff4(Aff4CompressionLevel.LZ4);
        }

        [Test, Category("NeedsAbsentData")]
        public void PerformanceTest()
        {
            void PerformWriteWithCompression(Aff4CompressionLevel compression)
            {
                void PerformWrite(Aff4Adapter adapter, string name, Segment segment)
                {
                    // int.MaxValue / 10 is 214,748,364 bytes, roughly 204.8 MiB per run, written
                    // in 0x200000-byte chunks.
                    const long totalBytes = int.MaxValue / 10;

                    void WriteAciton(long offset, long length) => adapter.Write(segment, length, offset);

                    var stopwatch = new Stopwatch();
                    stopwatch.Start();
                    OnRange(WriteAciton, totalBytes, 0x200000, 0);
                    stopwatch.Stop();
                    var elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                    // The elapsed time is clamped to 1 ms so a very fast run does not divide by
                    // zero.
                    elapsedMilliseconds = elapsedMilliseconds > 0 ? elapsedMilliseconds : 1;
                    Console.WriteLine("{2}\t{1} = {0:0}MB/s", totalBytes / 1024.0 / 1024.0 / (elapsedMilliseconds / 1000.0), name, compression);
                }

                var segment = new Segment(2 * 1024 * 1024);
                segment.FillRandomly();

                using (var aff4Stream = Aff4Adapter.CreateNew(FILE_PATH, CreateParams.CreateDefaultMetadataWithCompression(compression)))
                {
                    PerformWrite(aff4Stream, "random", segment);
                    // The second run starts at offset 0 in the same adapter, so it rewrites the
                    // same range with compressible data.
                    FillPattern(segment);
                    PerformWrite(aff4Stream, "pattern", segment);
                }
            }

            new List<Aff4CompressionLevel> {
                Aff4CompressionLevel.STORED,
                Aff4CompressionLevel.DEFLATE,
                Aff4CompressionLevel.SNAPPY,
                Aff4CompressionLevel.LZ4,
            }
            .ForEach(PerformWriteWithCompression);
        }

        [Test, Category("NeedsAbsentData")]
        public void VerifyReferenceImage()
        {
            // The reference image is located relative to the test binaries' base directory.
            var aff4 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\Tests\Base-Linear-AllHashes.aff4");

            var md = new Aff4Metadata("", "Administrator", "Canonical Image Generation", "Canonical Image Generation Test Case", "ST-506", "SGAT5060001234", "ATA", "/dev/sdz", 512, 0x80000, Aff4CompressionLevel.SNAPPY);
            var digest = MD5.Create();

            ReadAff4(aff4, digest, adapter =>
            {
                Assert.AreEqual(md, adapter.Metadata);
                Assert.AreEqual(__ReferenceHashes, adapter.Hashes);
            });

            // This digest covers the whole reference image as read through the adapter.
            Assert.AreEqual("DD6DBDA282E27FD0D196ABD95F5C3E58", GetHashFromDigest(digest));
        }

        private static void OnRange(Action<long, long> block, long totalBytes, long iterationSize = 2 * 1024 * 1024, long offset = 0)
        {
            // The final chunk is shortened to what is left. For 130,023,425 bytes in 2 MiB steps
            // this gives 63 calls, and the last call has length 1.
            for (long index = 0; index < totalBytes; index += iterationSize)
            {
                var currentPosition = totalBytes - index;
                var toWrite = Math.Min(iterationSize, currentPosition);

                block(index + offset, toWrite);
            }
        }

        private static Action<long, long> CreateWriteAction(Aff4Adapter stream, Segment segment, MD5 md5 = null)
        {
            return (offset, length) =>
            {
                // The data is hashed before it is written. The int cast holds because chunk
                // lengths never exceed the 2 MiB iteration size.
                md5?.TransformBlock(Helper.GetByteArray(segment), 0, (int)length, Helper.GetByteArray(segment), 0);
                stream.Write(segment, length, offset);
            };
        }

        private static Action<long, long> CreateReadAction(Aff4Adapter stream, Segment segment, MD5 md5 = null)
        {
            return (offset, length) =>
            {
                // A short read throws, so a truncated image fails the test instead of producing a
                // different hash.
                if (stream.Read(segment, length, offset) != length)
                    throw new IOException();

                md5?.TransformBlock(Helper.GetByteArray(segment), 0, (int)length, Helper.GetByteArray(segment), 0);
            };
        }

        private static void FillPattern(Segment s)
        {
            // The segment is filled with a repeating 0..255 byte ramp, copied 256 bytes at a time.
            // The last copy is clipped to the segment size, so 2 MiB takes 8192 copies.
            var pattern = new byte[0x100];
            for (var i = 0; i < 0x100; i++)
                pattern[i] = (byte)i;

            var offset = 0;
            // The casts keep the comparison and the subtraction unsigned, matching the type of
            // Size.
            while ((uint)offset < s.Size)
            {
                var toWrite = (int)Math.Min(0x100ul, s.Size - (uint)offset);
                System.Runtime.InteropServices.Marshal.Copy(pattern, 0, s.Data + offset, toWrite);
                offset += toWrite;
            }
        }

        private void VerifyAff4(Aff4CompressionLevel compressionLevel)
        {
            var digest = MD5.Create();
            ReadAff4(FILE_PATH, digest, adapter =>
            {
                Assert.AreEqual(CreateParams.CreateDefaultMetadataWithCompression(compressionLevel), adapter.Metadata);
                // The stored MD5 can only be compared here because ReadAff4 runs the action after
                // the whole image has been read into the digest.
                Assert.AreEqual(adapter.Hashes.MD5, GetHashFromDigest(digest));
            });
        }

        private void VerifyAff4(string originHash)
        {
            var digest = MD5.Create();
            ReadAff4(FILE_PATH, digest, adapter =>
            {
                // Only the default LZ4 metadata is accepted here. The hash is checked against the
                // caller's value after the image is closed.
                Assert.AreEqual(CreateParams.CreateDefaultMetadataWithCompression(), adapter.Metadata);
            });
            Assert.AreEqual(originHash, GetHashFromDigest(digest));
        }

        private static void ReadAff4(string filePath, MD5 digest, Action<Aff4Adapter> action = null)
        {
            using var adapter = Aff4Adapter.OpenExisting(filePath);
            var size = adapter.Size;

            var segment = new Segment(2 * 1024 * 1024);

            // The whole Size is read in 2 MiB chunks into the digest before the action sees the
            // adapter.
            OnRange(CreateReadAction(adapter, segment, digest), (long)size, 2 * 1024 * 1024);

            action?.Invoke(adapter);
        }
    }
}
