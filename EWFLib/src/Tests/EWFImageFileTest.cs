/*
 * Round-trips generated data through an EWF image and checks it byte for byte. TestWriteRead has
 * WriteToFile write random-sized blocks both into the image and into a plain .img file, and it can
 * reopen the image to continue writing. ReadValidateFromFile then reads the image back in
 * random-sized blocks into a second plain file, and the two plain files must match. In random
 * mode, each sequential block is followed by three rewrites of data already written, and every
 * rewrite is also applied to the plain file. One seeded Random drives block sizes, offsets and
 * data, so the order of calls on it fixes the whole run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using ATADevices;
using Common;
using NUnit.Framework;
using NUnit.Framework.Constraints;

namespace EWFLib.Tests
{
    [TestFixture]
    internal class EWFImageFileTest
    {
        /// <summary>
        /// ClearDirectory keeps two reference image names. Each run has its own folder, so runs
        /// side by side don't delete or overwrite each other's images.
        /// </summary>
        private static readonly string PATH_TO_FILES = Path.Combine(Path.GetTempPath(), "EWFImageFileTest-" + Guid.NewGuid().ToString("N"));

        [TearDown]
        public void Teardown()
        {
            ClearDirectory();
        }

        [SetUp]
        public void SetUp()
        {
            // All tests share the one static folder, so ClearDirectory here removes images that an
            // earlier test in the same run left behind. CreateDirectory does nothing if the folder
            // already exists.
            Directory.CreateDirectory(PATH_TO_FILES);
            ClearDirectory();
        }

        [Test]
        public void TestNotCompressedSequential()
        {
            // The arguments are compressed=false, sequential=true, big=false, resume=false and
            // randomData=true, so this is a small uncompressed run without rewrites.
            TestWriteRead(false, true, false, false, true);
        }

        [Test]
        public void TestNotCompressedRandom()
        {
            TestWriteRead(false, false, false, false, true);
        }

        [Test]
        public void TestCompressedSequential([Values(true, false)] bool randomData)
        {
            // Values(true, false) runs this test twice: once with random bytes, and once with
            // blocks that each hold one repeated byte value.
            TestWriteRead(true, true, false, false, randomData);
        }

        [Test]
        public void TestResume()
        {
            // The two calls differ only in sequential, so they produce different file names and
            // don't touch each other's files.
            TestWriteRead(false, true, false, true);
            TestWriteRead(false, false, false, true);
        }

        private static void ClearDirectory()
        {
            // Only these two extensions are deleted. Any other file in the folder stays.
            var types = new[] {"*.E01", "*.img"};
            foreach(var type in types)
            {
                foreach(var path in Directory.EnumerateFiles(PATH_TO_FILES, type))
                {
                    if(Path.GetFileName(path) == "test.E01" || Path.GetFileName(path) == "test-compression-best.e01")
                        continue;
                    File.Delete(path);
                }
            }
        }
        
        private static void TestWriteRead(bool compressed, bool sequential, bool big, bool resume = false, bool randomData = true, bool log = false)
        {
            Console.WriteLine(@"Test {0} {1}{2}{3}.", sequential ? "sequential" : "random", compressed ? "compressed" : "notcompressed", big ? " big" : "", resume ? " with resume" : "");

            // The names come from the mode flags. For example, sequential, uncompressed and not
            // big give "sequential-notcompressed.img", "sequential-notcompressed-csharp.E01" and
            // "sequential-notcompressed-copy.img". The .img file holds what was written, and the
            // copy holds what was read back.
            string originName = string.Format(PATH_TO_FILES + @"/{0}-{1}{2}.img", sequential ? "sequential" : "random", compressed ? "compressed" : "notcompressed", big ? "-big" : "");
            string ewfName = string.Format(PATH_TO_FILES + @"/{0}-{1}{2}-csharp.E01", sequential ? "sequential" : "random", compressed ? "compressed" : "notcompressed", big ? "-big" : "");
            string copyName = string.Format(PATH_TO_FILES + @"/{0}-{1}{2}-copy.img", sequential ? "sequential" : "random", compressed ? "compressed" : "notcompressed", big ? "-big" : "");
            // Big runs always log their progress, because they run for a long time.
            log |= big;

            var sw = new Stopwatch();
            // The fixed seed makes the write sizes and the data repeatable. The same Random then
            // drives the read sizes.
            int seed = 1506193727;
            Console.WriteLine(@"Seed: " + seed);
            var random = new Random(seed);

            // This size is in bytes: 1024 (2 sectors) normally, or 32768 (64 sectors) for big
            // runs. CreateParams divides it by 512 to get sectors per chunk.
            int ewfChunkSize = big ? 64 * 512 : 2 * 512;
            // 2.2e9 still fits in a uint, so the cast does not overflow. The resume run writes
            // half the size first, then the full size.
            ulong fileSize = (uint) (big ? 2.2e9 : 1e7);
            if(resume)
                fileSize /= 2;
            const int logSpeedInterval = 5000;
            // Block sizes fall between 2 and 3 image chunks. For a normal run, Random.Next(2048,
            // 3072) yields 2048 to 3071 bytes, because its upper bound is exclusive. That keeps
            // every block smaller than maxChunkSize, the size of the buffers.
            int minChunkSize = big ? 64 * ewfChunkSize : 2 * ewfChunkSize;
            int maxChunkSize = big ? 96 * ewfChunkSize : 3 * ewfChunkSize;
            
            if(log)
            {
                Console.WriteLine(@"Writing...");
                sw.Start();
            }
            // processed is passed by ref, so the resume pass starts where the first pass stopped.
            // For example, 5,000,000 bytes are written first, then the rest up to 10,000,000.
            ulong processed = 0;
            WriteToFile(compressed, randomData, sequential, originName, ewfName, ewfChunkSize, minChunkSize, maxChunkSize,
                        ref processed, fileSize, random, sw, false, log, logSpeedInterval);

            if(resume)
            {
                // The second pass reopens the image and continues from processed up to the doubled
                // size.
                fileSize *= 2;
                WriteToFile(compressed, randomData, sequential, originName, ewfName, ewfChunkSize, minChunkSize,
                            maxChunkSize, ref processed, fileSize, random, sw, true, log, logSpeedInterval);
            }
            
            if(log)
            {
                Console.WriteLine(@"Done.");
                Console.WriteLine(@"Reading...");
                sw.Restart();
            }
            // Reading continues the same Random sequence after all the writes, so read block sizes
            // are repeatable too but differ from the write sizes.
            ReadValidateFromFile(log, ewfName, originName, maxChunkSize, copyName, random, minChunkSize, sw, logSpeedInterval);
            if(log)
            {
                Console.WriteLine(@"Done.");
                Console.WriteLine(@"Validating...");
                sw.Restart();
            }
            // The final check compares the plain copy written alongside the image with the bytes
            // read back from it, byte for byte.
            if(!Helper.FilesAreEqual(new FileInfo(originName), new FileInfo(copyName)))
                throw new Exception("Files are different.");
            if(log)
            {
                Console.WriteLine(@"Done.");
            }
            Console.WriteLine(@"***Passed...");
        }

        private static void ReadValidateFromFile(bool log, string ewfName, string origin, int maxChunkSize, string copied, Random random, int minChunkSize, Stopwatch sw, int logSpeedInterval)
        {
            using(var file = EWFImageFile.OpenExisting(ewfName, EmptyLongOperation.Instance))
            {
                ulong ewfMediaSize = file.MediaSize;
                long originSize = new FileInfo(origin).Length;
                // The image's media size must equal the length of the plain file before any data
                // is compared.
                if((long)ewfMediaSize != originSize)
                    throw new Exception("Files are different: ewfMediaSize != originSize");
                
                ulong processed = 0;
                ulong mediaSize = file.MediaSize;
                // currChunkSize is always below maxChunkSize, so one buffer of that size holds
                // every read.
                using(var rBuffer = new Segment((uint)maxChunkSize))
                {
                    using(var copyIn = File.OpenWrite(copied))
                    {
                        while(processed < mediaSize)
                        {
                            // The chunk size is capped at the bytes remaining. The whole requested
                            // length is then copied out, so this relies on the read returning that
                            // many bytes.
                            ulong currChunkSize = Math.Min((ulong)random.Next(minChunkSize, maxChunkSize), mediaSize - processed);
                            processed += (ulong) file.ReadData(rBuffer, processed, (uint)currChunkSize);
                            copyIn.Write(rBuffer.GetByteArray(), 0, (int)currChunkSize);

                            if(log && sw.ElapsedMilliseconds > logSpeedInterval)
                            {
                                Console.WriteLine((int) Math.Round(processed/((double) mediaSize)*100));
                                sw.Restart();
                            }
                        }
                    }
                }
            }
        }

        private static void WriteToFile(bool compressed, bool randomData, bool sequential, string origin, string ewfName, int ewfChunkSize, int minChunkSize,
                                        int maxChunkSize, ref ulong processed, ulong fileSize, Random random, Stopwatch sw, bool resume, bool log, int logSpeedInterval)
        {
            var createParams = CreateParams(ewfName, (uint)ewfChunkSize, compressed);

            // A resume pass reopens the existing image, and the createParams above is only used
            // for a new image.
            using(var file = resume
                                 ? EWFImageFile.OpenExisting(ewfName, EmptyLongOperation.Instance)
                                 : EWFImageFile.CreateNew(createParams))
            {
                // File.OpenWrite opens an existing file without truncating it. On resume, the
                // earlier bytes of the plain file stay in place. In a fresh run, SetUp has already
                // deleted the .img.
                using(var originIn = File.OpenWrite(origin))
                {
                    using(var buffer = new Segment(maxChunkSize))
                    {
                        // One managed array is filled per block and copied both to the plain file
                        // and to the unmanaged image buffer, so both receive identical bytes.
                        var bufferBytes = new byte[maxChunkSize];
                        // When resuming, the plain copy is positioned at the same offset where
                        // writing into the image continues.
                        originIn.Seek((long) processed, SeekOrigin.Begin);
                        while(processed < fileSize)
                        {
                            ulong currChunkSize = (ulong) random.Next(minChunkSize, maxChunkSize);
                            // Only the final block is shortened, so that writing ends exactly at
                            // fileSize. The blank line printed at 675 marks that case in the
                            // output.
                            ulong toProcess = Math.Min(currChunkSize, fileSize - processed);
                            if(toProcess != currChunkSize)
                                Console.WriteLine();

                            FillArray(randomData, random, bufferBytes);
                            originIn.Write(bufferBytes, 0, (int)toProcess);
                            // The image's Segment wraps unmanaged memory at buffer.Data, so the
                            // bytes are copied in with Marshal.Copy before WriteData.
                            Marshal.Copy(bufferBytes, 0, buffer.Data, (int)toProcess);
                            ulong written = (ulong)file.WriteData(buffer, processed, (uint)toProcess);
                            if(written != toProcess)
                            {
                                throw new Exception(
                                    string.Format("Write size and request size mismatch: request {0}, result {1}", toProcess,
                                                  written));
                            }
                            processed += toProcess;

                            if(log && sw.ElapsedMilliseconds > logSpeedInterval)
                            {
                                Console.WriteLine((int) Math.Round(processed/((double) fileSize)*100));
                                sw.Restart();
                            }
                            
                            if(!sequential)
                            {
                                long mark = originIn.Position;
                                // Random rewrites only touch bytes already written, so the image
                                // never gets a gap.
                                currChunkSize = Math.Min(processed, (ulong)random.Next(minChunkSize, maxChunkSize));
                                // The offset is drawn from 0 up to processed - 1. The int cast
                                // limits this to data below 2^31 bytes.
                                int offset = random.Next((int) processed);

                                // Write to random position
                                FillArray(randomData, random, bufferBytes);
                                originIn.Position = offset;
                                originIn.Write(bufferBytes, 0, (int)currChunkSize);
                                Marshal.Copy(bufferBytes, 0, buffer.Data, (int)currChunkSize);
                                file.WriteData(buffer, (ulong)offset, (uint)currChunkSize);

                                // Write to the first portion
                                currChunkSize = (ulong) random.Next(minChunkSize, maxChunkSize);
                                // If the drawn length is longer than the data written so far, a
                                // new length is drawn below processed. For example, with processed
                                // 2048 and a draw of 2500, Random.Next(2048) is used. The rewrite
                                // at offset 0 then stays inside written data.
                                if(currChunkSize > processed)
                                    currChunkSize = (ulong) random.Next((int) processed);
                                FillArray(randomData, random, bufferBytes);
                                originIn.Position = 0;
                                originIn.Write(bufferBytes, 0, (int)currChunkSize);
                                Marshal.Copy(bufferBytes, 0, buffer.Data, (int)currChunkSize);
                                file.WriteData(buffer, 0, (uint)currChunkSize);

                                // Write to the last portion
                                currChunkSize = (ulong) random.Next(minChunkSize, maxChunkSize);
                                if(currChunkSize > processed)
                                    currChunkSize = (ulong) random.Next((int) processed);
                                // This chunk ends exactly at the current write end, so it rewrites
                                // the tail of the last portion.
                                offset = (int)(processed-currChunkSize);
                                FillArray(randomData, random, bufferBytes);
                                originIn.Position = offset;
                                originIn.Write(bufferBytes, 0, (int)currChunkSize);
                                Marshal.Copy(bufferBytes, 0, buffer.Data, (int)currChunkSize);
                                file.WriteData(buffer, (ulong)offset, (uint)currChunkSize);

                                // The copy's position is restored so the next sequential write
                                // continues at processed.
                                originIn.Position = mark;
                            }
                        }
                    }
                }
            }
        }

        private static void FillArray(bool randomData, Random random, byte[] bufferBytes)
        {
            // The whole array is refilled on every call, even when only a prefix of it is written.
            // This consumes the same amount of Random output no matter how large the block is.
            if(randomData)
                random.NextBytes(bufferBytes);
            else
            {
                // With non-random data the buffer is filled with a single byte value, which
                // compresses very well.
                var fillValue = (byte) random.Next();
                Helper.FillArray(bufferBytes, fillValue);
            }
        }

        /// <summary>
        /// The descriptive fields are fixed placeholder strings. ewfChunkSize must be a multiple of
        /// 512: 1024 gives 2 sectors per chunk. Each portion holds up to 128 chunks of media data,
        /// which is 131072 bytes for a 1024-byte chunk. Compression is either Best or None, never
        /// Fast.
        /// </summary>
        internal static ATADevices.EWFImageFile.EWFImageFileCreateParams CreateParams(string ewfName, uint ewfChunkSize, bool compressed)
        {
            return new ATADevices.EWFImageFile.EWFImageFileCreateParams(ewfName, 0, new Version())
            {
                CaseNumber = "case",
                Description = "desc",
                EvidenceNumber = "evid",
                ExaminerName = "exam",
                Notes = "note",
                Model = "mode",
                Serial = "seri",
                SectorsPerChunk = ewfChunkSize/512,
                CompressionLevel = compressed ? EWFCompressionLevel.Best : EWFCompressionLevel.None,
                MediaType = EWFMediaType.Fixed,
                MediaFlags = EWFMediaFlags.Physical,
                MaxPortionMediaDataSize = ewfChunkSize*128
            };
        }
    }
}
