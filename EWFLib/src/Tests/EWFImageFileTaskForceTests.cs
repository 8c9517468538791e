/*
 * NUnit tests that write random data into EWF images through EWFImageFile, reopen them, read the
 * data back and check it against MD5 digests, segment file sizes and the external ewfverify tool.
 * Each write test creates or reopens the image, then WriteRandom splits the sector range into
 * random-sized requests through DoIO and feeds the written bytes into HashValidator.First.
 * ReadValidate reads the same range in different random requests into HashValidator.Second and
 * compares the two. The image is disposed between phases, so every reopen goes through
 * OpenExisting with the same segment size. The random generator is reseeded in SetUp, so each test
 * sees the same data and request sizes on every run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ATADevices;
using Common;
using Common.Hashing;
using EWFLib.Chunk;
using EWFLib.Exceptions;
using EWFLib.Sections;
using NUnit.Framework;

namespace EWFLib.Tests
{
    [TestFixture]
    class EWFImageFileTaskForceTests
    {

        /// <summary>
        /// libewf's verifier (Debian's ewf-tools). EWFVerify runs this executable and fails the test
        /// on any nonzero exit code.
        /// </summary>
        private const string EWF_VERIFY = "ewfverify";
        /// <summary>
        /// Fresh temporary directory per test; Cleanup removes it, and the E01 base path lives
        /// inside it.
        /// </summary>
        private string __TestDir;
        private string __BaseFilePath;
        /// <summary>
        /// Shared by FillRandom and the request and buffer size pickers, so the order of calls
        /// decides the data produced.
        /// </summary>
        private static Random __Random;

        private const uint STANDARD_SECTOR_SIZE = 512;
        private const uint TEST_MAX_CHUNK_SIZE = 64;
        /// <summary>
        /// 64 sectors times 512 bytes, the byte size of the largest chunk used here.
        /// </summary>
        private const ulong TEST_MAX_CHUNK_SIZE_IN_BYTES = 32768;
        private const ulong TEST_SEGMENT_SIZE = 524288;
        /// <summary>
        /// 163840 bytes equals 5 chunks of 32768 bytes, or 320 sectors at the largest chunk size,
        /// and caps portion media data in CreateEWFFile.
        /// </summary>
        private const ulong TEST_PORTION_MEDIA_SIZE = 163840;


        [SetUp]
        public void SetUp()
        {
            // Runs before the new directory is made, so anything left by an earlier test is
            // removed first.
            Cleanup();
            __TestDir = CreateTempDir();
            __BaseFilePath = Path.Combine(__TestDir, "file.E01");
            __Random = new Random(1337);
        }

        [TearDown]
        public void Teardown()
        {
            Cleanup();
        }

        private static string CreateTempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        private void Cleanup()
        {
            if(__TestDir == null || !Directory.Exists(__TestDir))
                return;

            // Only files matching *.??? are deleted, which covers segment extensions such as E01
            // or EAA, and then the directory itself is deleted.
            foreach(string e01File in Directory.EnumerateFiles(__TestDir, "*.???"))
            {
                File.Delete(e01File);
            }

            Directory.Delete(__TestDir);
        }

        private EWFImageFile CreateEWFFile(uint sectorsPerChunk, ulong segmentSize, EWFCompressionLevel compression = EWFCompressionLevel.None)
        {
            return EWFImageFile.CreateNew(new ATADevices.EWFImageFile.EWFImageFileCreateParams(__BaseFilePath, 0, new Version())
            {
                SectorsPerChunk = sectorsPerChunk,
                MaxPortionMediaDataSize = (uint) TEST_PORTION_MEDIA_SIZE,
                SegmentSize = segmentSize,
                CompressionLevel = compression
            });
        }

        private EWFImageFile OpenExisting(ulong segmentSize)
        {
            return EWFImageFile.OpenExisting(__BaseFilePath, EmptyLongOperation.Instance, false, segmentSize);
        }

        /// <summary>
        /// Checks the reported media size, reads every sector and hashes it into Second, compares
        /// the digests when a validator is given, and checks that every segment but the last ends
        /// with a full chunk. After the optional dispose it checks segment file sizes and runs
        /// ewfverify, so the image must be closed by then.
        /// </summary>
        private void ReadValidate(ulong sizeInSectors, ulong segmentSize, EWFImageFile file, HashValidator validator, bool close = true)
        {
            try {
                Assert.AreEqual(sizeInSectors*STANDARD_SECTOR_SIZE, file.MediaSize);
                DoIO(sizeInSectors, file, 0, (block, buffer) => {
                    // Each read must return exactly the requested number of bytes.
                    Assert.AreEqual( file.ReadData(buffer, (ulong)(block.LBA*STANDARD_SECTOR_SIZE), (uint)buffer.Size), buffer.Size, "Actual read and request lengths mismatch");
                    validator?.Second.Update(buffer, (int)buffer.Size);
                });
                validator?.Validate();
                VerifyFullLastChunksInSegments(file);
            }
            finally { 
                if(close)
                    file.Dispose();
            }
            VerifySegments(segmentSize);
            EWFVerify();
        }

        private void EWFVerify()
        {
            var process = Helper.StartProcess(new ProcessStartInfo
            {
                FileName = EWF_VERIFY,
                Arguments = "\"" + __BaseFilePath + "\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Both streams go into the assertion message, so a nonzero exit shows ewfverify's own
            // report.
            string allOutput = process.StandardOutput.ReadToEnd() + "\n" + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.AreEqual(0, process.ExitCode, allOutput);
        }

        private void VerifyFullLastChunksInSegments(EWFImageFile file)
        {
            var segments = file.Segments;
            // The last segment is dropped from the check because the image may end in a partial
            // chunk; every other segment must close on a chunk holding a full SectorsPerChunk
            // times 512 bytes.
            segments.RemoveAt(segments.Count - 1); //remove last segment
            foreach(var chunk in segments.Select(segment => segment.GetLastChunkInLastPortion()))
            {
                Assert.AreEqual(chunk.GetMediaSize(false), file.SectorsPerChunk*STANDARD_SECTOR_SIZE);
            }
        }

        /// <summary>
        /// Returns the number of sectors written from startAtSector up to sizeInSectors; resume
        /// tests pass this count back as the start of the next call.
        /// </summary>
        private ulong WriteRandom(ulong sizeInSectors, EWFImageFile file, HashValidator validator = null, ulong startAtSector = 0, bool close = true)
        {
            ulong writtenSectors;
            try {
                writtenSectors = 0;
                DoIO(sizeInSectors, file, startAtSector, (block, buff) => {
                    FillRandom(buff);
                    validator?.First.Update(buff, (int) buff.Size);
                    // WriteData must report all bytes of the block as processed.
                    Assert.AreEqual(file.WriteData(buff, (ulong) (block.LBA*STANDARD_SECTOR_SIZE), (uint) buff.Size), block.LBCount*STANDARD_SECTOR_SIZE, "Processed less than requested");
                    writtenSectors += (ulong) block.LBCount;
                });
                // The running MD5 of all data written so far is stored in the image before it is
                // disposed.
                if(validator != null)
                    file.Md5Hash = Helper.ConvertHexStringToByteArray(validator.First.Digest(), false).ToArray();
                return writtenSectors;
            }
            finally {
                if(close)
                    file.Dispose();
            }
        }

        private void FillRandom(Segment buff)
        {
            var bytes = new byte[buff.Size];
            __Random.NextBytes(bytes);
            buff.FillFrom(bytes, -1, 0);
        }

        /// <summary>
        /// Walks sectors from startAtSector up to sizeInSectors in random requests of 1 to 5
        /// chunks' worth, handing each request a zeroed buffer slice of exactly its byte length.
        /// </summary>
        private void DoIO(ulong sizeInSectors, EWFImageFile file, ulong startAtSector, Action<BlockOfSectors, Segment> io)
        {
            const int maxReadChunksCount = 5;
            long maxReadSectorsCount = maxReadChunksCount * file.SectorsPerChunk;

            List<Segment> buffersToChunksCounts = CreateSegments(file, maxReadChunksCount);

            ulong processed = startAtSector;
            while(processed < sizeInSectors)
            {
                uint curSectorsCount = GetRandomRequestSectorsCount(maxReadSectorsCount, sizeInSectors, processed);
                Segment buff = GetRandomSizedBuffer(buffersToChunksCounts, curSectorsCount, file);
                // Buffers are reused across requests, so they are zeroed before the slice is
                // handed out.
                buff.FillZero();
                Segment slice = buff.Slice(0, curSectorsCount * STANDARD_SECTOR_SIZE);
                io(new BlockOfSectors((long) processed, curSectorsCount), slice);
                processed += curSectorsCount;
            }
        }

        private static List<Segment> CreateSegments(EWFImageFile file, int maxReadChunksCount)
        {
            // Buffer i holds i+1 chunks, so index 0 is one chunk and index 4 is five; with 64
            // sectors per chunk these are 32768 to 163840 bytes.
            return Enumerable.Range(1, maxReadChunksCount)
                                                          .Select(size => new Segment((uint) (size*file.SectorsPerChunk*STANDARD_SECTOR_SIZE)))
                                                          .ToList();
        }

        private uint GetRandomRequestSectorsCount(long maxReadSectorsCount, ulong toProcessSectors, ulong processed)
        {
            // Next gives 0 to max, Max lifts 0 to 1, Min caps at the remaining sectors; with 64
            // sectors per chunk, max is 320, and with 40 sectors left the request is 1 to 40.
            return Math.Min(Math.Max((uint) __Random.Next((int) (maxReadSectorsCount + 1)), 1), (uint) (toProcessSectors - processed));
        }

        private Segment GetRandomSizedBuffer(List<Segment> buffersToChunksCounts, ulong curSectorsCount, EWFImageFile file)
        {
            int oneMoreChunk = __Random.Next(buffersToChunksCounts.Count);
            // Index of the smallest buffer that fits: 130 sectors at 64 per chunk gives ceil(2.03)
            // - 1 = 2, a 3-chunk buffer of 98304 bytes; a larger random index only picks a bigger
            // buffer.
            int mustExpand = (int)Math.Ceiling((double)curSectorsCount / file.SectorsPerChunk) - 1;
            int idx = oneMoreChunk > mustExpand ? oneMoreChunk : mustExpand;
            return buffersToChunksCounts[idx];
        }

        private void VerifySegments(ulong segmentSize)
        {
            // A segment size of 0 means no per-file limit is checked.
            if(segmentSize == 0)
                return;

            foreach(string e01File in Directory.EnumerateFiles(__TestDir))
            {
                // Every file in the test directory must be strictly smaller than the segment size.
                Assert.Less((ulong) new FileInfo(e01File).Length, segmentSize);
            }
        }

        [Test]
        [TestCaseSource(nameof(__TestParams))]
        [TestCaseSource(nameof(__TestParams2))]
        public void WriteReadUncompressed(ulong sizeInSectors, uint sectorsPerChunk, ulong segmentSize)
        {
            var validator = new HashValidator();
            WriteRandom(sizeInSectors, CreateEWFFile(sectorsPerChunk, segmentSize), validator);
            ReadValidate(sizeInSectors, segmentSize, OpenExisting(segmentSize), validator);
        }
        
        [Test]
        [TestCaseSource(nameof(__TestParams2))]
        public void WriteResumeReadUncompressed(ulong sizeInSectors, uint sectorsPerChunk, ulong segmentSize)
        {
            var validator = new HashValidator();
            // Writes a first part, e.g. 1000 / 2.1 = 476 sectors, then resumes at that sector on a
            // reopened image; the same validator covers both passes in sector order.
            ulong cut = WriteRandom((ulong) (sizeInSectors/2.1), CreateEWFFile(sectorsPerChunk, segmentSize), validator);
            WriteRandom(sizeInSectors, OpenExisting(segmentSize), validator, cut);
            ReadValidate(sizeInSectors, segmentSize, OpenExisting(segmentSize), validator);
        }

        [Test]
        public void IsCompressed([Values(EWFCompressionLevel.None, EWFCompressionLevel.Fast, EWFCompressionLevel.Best)] EWFCompressionLevel compressionMode)
        {
            const uint sectorsPerChunk = 1;

            var buff = new Segment(STANDARD_SECTOR_SIZE);

            using(var file = CreateEWFFile(sectorsPerChunk, 0, compressionMode))
                file.WriteData(buff, 0, (uint) buff.Size);
            using(var ewfImageFile = OpenExisting(0))
            {
                Assert.AreEqual(ewfImageFile.CompressionLevel, compressionMode);
                Assert.AreEqual(ewfImageFile.MediaSize, buff.Size);
            }
        }

        [Test]
        [TestCaseSource(nameof(__TestParams))]
        [TestCaseSource(nameof(__TestParams2))]
        public void WriteReadCompressed(ulong sizeInSectors, uint sectorsPerChunk, ulong segmentSize)
        {
            var validator = new HashValidator();
            var file = CreateEWFFile(sectorsPerChunk, segmentSize, EWFCompressionLevel.Best);
                
            WriteRandom(sizeInSectors, file, validator);
            ReadValidate(sizeInSectors, segmentSize, OpenExisting(segmentSize), validator);
        }

        [Test]
        [TestCaseSource(nameof(__TestParams))]
        [TestCaseSource(nameof(__TestParams2))]
        public void WriteResumeReadCompressed(ulong sizeInSectors, uint sectorsPerChunk, ulong segmentSize)
        {
            var validator = new HashValidator();
            ulong cut = WriteRandom((ulong)(sizeInSectors/2.1), CreateEWFFile(sectorsPerChunk, segmentSize, EWFCompressionLevel.Best), validator);
            WriteRandom(sizeInSectors, OpenExisting(segmentSize), validator, cut);
            ReadValidate(sizeInSectors, segmentSize, OpenExisting(segmentSize), validator);
        }

        [Test]
        [TestCaseSource(nameof(__TestParams))]
        [TestCaseSource(nameof(__TestParams2))]
        public void WriteOverwriteReadUncompressed(ulong sizeInSectors, uint sectorsPerChunk, ulong segmentSize)
        {
            WriteRandom(sizeInSectors, CreateEWFFile(sectorsPerChunk, segmentSize));

            var validator = new HashValidator();
            WriteRandom(sizeInSectors, OpenExisting(segmentSize), validator);
            ReadValidate(sizeInSectors, segmentSize, OpenExisting(segmentSize), validator);
        }

        [Test]
        [TestCaseSource(nameof(__TestParams))]
        [TestCaseSource(nameof(__TestParams2))]
        public void WritePartialOverwriteReadUncompressed(ulong sizeInSectors, uint sectorsPerChunk, ulong segmentSize)
        {
            //adjust so that there are no incomplete chunks in this test
            ulong size = sizeInSectors/sectorsPerChunk*sectorsPerChunk;

            WriteRandom(size, CreateEWFFile(sectorsPerChunk, segmentSize));

            // Rewrites only the final sector on the reopened image; no validator, so only sizes,
            // full last chunks and ewfverify are checked.
            WriteRandom(size, OpenExisting(segmentSize), null, size - 1);
            ReadValidate(size, segmentSize, OpenExisting(segmentSize), null);
        }

        [Test]
        [TestCaseSource(nameof(__TestParams))]
        [TestCaseSource(nameof(__TestParams2))]
        public void WriteResumeOverwriteReadUncompressed(ulong sizeInSectors, uint sectorsPerChunk, ulong segmentSize)
        {
            var validator = new HashValidator();

            ulong cut = WriteRandom((ulong)(sizeInSectors/2.1), CreateEWFFile(sectorsPerChunk, segmentSize));
            WriteRandom(sizeInSectors, OpenExisting(segmentSize), null, cut); // overwrite
            // A full rewrite from sector 0 with the validator, so the digest matches the final
            // contents whatever the earlier passes left.
            WriteRandom(sizeInSectors, OpenExisting(segmentSize), validator, 0); // write the rest
            ReadValidate(sizeInSectors, segmentSize, OpenExisting(segmentSize), validator);
        }

        // don't know why overwrite compressed media file is forbidden, but now it is like this; need not to break contract
        public void FailedOverwriteCompressed()
        {
            Assert.Throws(typeof(EWFDataError), () =>
            {
                const ulong sizeInSectors = 2; // must be less then chunk size
                const uint sectorsPerChunk = EWFImageFileTaskForceTests.TEST_MAX_CHUNK_SIZE;

                // With segment size 0, two sectors fill only part of one 64-sector chunk.
                var file = CreateEWFFile(sectorsPerChunk, 0, EWFCompressionLevel.Best);
                WriteRandom(sizeInSectors, file, null, 0, false);
                WriteRandom(sizeInSectors, file, null, 0); // overwrite
            });
        }
        
        [Test]
        public void FailedWriteWithGap()
        {
            Assert.Throws(typeof(EWFDataError), () =>
            {
                const uint sizeInSectors = 4; // must be much less then chunk size
                const uint sectorsPerChunk = EWFImageFileTaskForceTests.TEST_MAX_CHUNK_SIZE;

                // Four sectors fill only part of one 64-sector chunk.
                var file = CreateEWFFile(sectorsPerChunk, 0);

                const uint cut = sizeInSectors/2;
                WriteRandom(cut, file, null, 0, false);
                // Resumes at sector 3 after writing sectors 0 and 1 on the same open file, leaving
                // sector 2 unwritten, which must raise EWFDataError.
                WriteRandom(sizeInSectors, file, null, cut+1);
            });
        }

        [Test]
        public void FtkComplianceTest()
        {
            // Eight sectors at two per chunk give four full chunks.
            const ulong sizeInSectors = 8;
            const uint sectorsPerChunk = 2;

            WriteRandom(sizeInSectors, CreateEWFFile(sectorsPerChunk, 0));

            using(var ewf = OpenExisting(0))
            {
                Assert.NotNull(ewf.DoneSection);
                EWFDoneSection section = ewf.DoneSection;
                // The done section's next offset must point at its own start.
                Assert.AreEqual(section.SectionStart, section.NextOffset);
            }
        }

        [Test]
        public void TestGenerateSegmentExtension()
        {
            // EWF-E01 string is used
            // AA, AB, AC...
            var testCases = new[] {
                (0, "E01"),
                (5, "E06"),
                (98, "E99"),
                (99, "EAA"),
                (100, "EAB"),
                (126, "EBB"),
                (774, "EZZ"),
                (775, "FAA"),
                (801, "FBA"),
                (14970, "ZZZ")
            };
            // Indexes 0 to 98 give E01 to E99; from 99 two letters count in base 26 after E, e.g.
            // 126 = 99 + 27 = 1*26 + 1 gives EBB; at 775 = 99 + 676 the first letter moves to F; E
            // to Z gives 99 + 22*676 = 14971 names, so 14970 is ZZZ.
            foreach(var (segmentIndex, ext) in testCases)
            {
                Assert.AreEqual(ext, EWFType.E01.GenerateExtension(segmentIndex));
            }
            // Index 14971 is past ZZZ and must throw ArgumentException.
            Assert.Throws<ArgumentException>(() =>
            {
                var ext = EWFType.E01.GenerateExtension(14971);
            });
        }

        [Test, Ignore("Выполняется очень долго")]
        public void Segments12KTest()
        {
            // One sector per chunk and 200000 sectors over small segments; the test only prints
            // how many segments result.
            ulong segmentSize = (ulong)(1968 // no reason
                                        + EWFSegment.MaxAdditionalMetadataSize(STANDARD_SECTOR_SIZE, 1001) // chunks indexes
                                        + 512); // no reason

            const ulong sizeInSectors = 200000;
            var validator = new HashValidator();
            var ewf = CreateEWFFile(1, segmentSize);
            WriteRandom(sizeInSectors, ewf, validator);

            Console.WriteLine($"Segments count: {ewf.Segments.Count}");
        }

        [Test]
        public void FailedOpenRemovedSegment()
        {
            // 102400 bytes per segment; 1000 sectors are 512000 bytes, five segments' worth before
            // metadata, so at least E01 to E05 exist.
            const ulong segmentSize = 1*100*1024;

            var ewf = CreateEWFFile(1, segmentSize);
            WriteRandom(1000, ewf);

            // remove one segment
            File.Delete(Directory.GetFiles(__TestDir, "*.E05").First());
            Assert.Throws(typeof(EWFSegmentNotFoundException), () =>
            {
                // Reopening with the fifth segment file gone must raise
                // EWFSegmentNotFoundException.
                OpenExisting(segmentSize);
            });
        }

        /// <summary>
        /// One sector at one sector per chunk, a single-sector image.
        /// </summary>
        private static object[] __TestParams =
        {
            new object[] {1ul, 1u, TEST_SEGMENT_SIZE}
        };

        /// <summary>
        /// Cases: 1000 sectors over 64-sector chunks leave a partial last chunk; 960 is exactly 15
        /// chunks with no segment size; 1001 and 5 sectors use one sector per chunk.
        /// </summary>
        private static object[] __TestParams2 =
        {
            new object[] {1000ul, TEST_MAX_CHUNK_SIZE, TEST_SEGMENT_SIZE},
            new object[] {960ul, TEST_MAX_CHUNK_SIZE, 0ul},
            new object[] {1001ul, 1u, TEST_SEGMENT_SIZE},
            new object[] {5ul, 1u, TEST_SEGMENT_SIZE}
        };
    }
}
