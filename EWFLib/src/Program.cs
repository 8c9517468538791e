/*
 * Console driver that exercises EWFImageFile by creating images, writing data at chosen offsets,
 * reopening them and reading back. Main runs one fixed scenario, while the private tests measure
 * write or zlib compression throughput, or write random data to both a plain file and an EWF image
 * and compare a read-back copy byte for byte. WriteToFile feeds identical random bytes to the
 * plain file and the image, so the plain file is the reference for the later comparison.
 * CreateParams supplies the creation settings every test uses, and EraseDirectoryBeforeTest clears
 * D:\ before the file-based tests.
 */
using System;
using System.IO;
using ATADevices.EWFImageFile;
using Common;
using EWFLib;
using NetFSTools;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using OSServices;

namespace EWFLib
{
    static class Program
    {
        /// <summary>
        /// zlib entry points: compress2 takes destLen by pointer and overwrites it with the
        /// compressed length, and compressBound gives the worst-case output size for an input
        /// length.
        /// </summary>
        [DllImport("zlib1", EntryPoint = "compress2", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Compress2(IntPtr dest, IntPtr destLen, IntPtr src, uint srcLen, short level);

        [DllImport("zlib1", EntryPoint = "compressBound", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint CompressBound(uint srcLen);

        public static void Main()
        {
            if (File.Exists("vasa.E01"))
            {
                File.Delete("vasa.E01");
            }

            // One sector per chunk, uncompressed; a leftover file is deleted first so creating the
            // new image cannot collide with it.
            var ewf = EWFImageFile.CreateNew(CreateParams("vasa.E01", 1, false));
            var chunkSize = 64*1024ul;
            var buffer = new byte[chunkSize];
            Helper.FillArray(buffer, 0xaa);
            using (var segment = EWFHelper.GetSegment(buffer))
            {
                ulong offset = 0;
                // 2560000000 fits in uint but not in int, so mediaSize is a uint and the casts
                // below leave it unchanged.
                var mediaSize = 2560000000;
                while (offset < (uint)mediaSize)
                {
                    var chunkSizeLeft = Math.Min(chunkSize, (ulong)mediaSize - offset);
                    // The offset advances by what WriteData reports, not by the requested size, so
                    // a short write is simply continued on the next pass.
                    offset += ewf.WriteData(segment, offset, (uint)chunkSizeLeft);
                }
                // Rewrites the range from 1024000000 to the end with the same bytes, covering data
                // the image already holds.
                offset = 1024000000ul;
                while (offset < (uint)mediaSize)
                {
                    var chunkSizeLeft = Math.Min(chunkSize, (ulong)mediaSize - offset);
                    offset += ewf.WriteData(segment, offset, (uint)chunkSizeLeft);
                }
                // The image is disposed before reopening so its contents are closed out and
                // OpenExisting can parse it as a finished file.
                ewf.Dispose();
                ewf = EWFImageFile.OpenExisting("vasa.E01");
                // Reads 1025 bytes from offset 0, a length that is not a multiple of 512.
                ewf.ReadData(segment, 0, 1025);
                ewf.Dispose();
            }
        }

        /// <summary>
        /// Times compress2 at level 9 over data read from the first disk interface whose friendly
        /// name contains the filter text; it returns silently when no such disk is found.
        /// </summary>
        private static void TestCompression()
        {
            OsFileSpace io = null;

            var infos = SetupAPI.EnumInterfaces(SetupAPI.GUID_DEVINTERFACE_DISK, 2u);
            foreach (var info in infos)
            {
                if (info.DevInfo.FriendlyName.Contains("WDC"))
                {
                    io = new OsFileSpace(info.DevicePath, OsFileOpenMode.OpenRead);
                    break;
                }
            }
            if (io == null)
                return;

            // Output capacity is the zlib worst case for a 2 MiB input, so one compress2 call
            // cannot overflow destBuffer.
            var destLen = CompressBound((uint)(2*1024*1024));
            var destSize = Marshal.AllocHGlobal(sizeof(int));
            Marshal.WriteInt32(destSize, (int)destLen);

            var sectorsToRead = (ulong)(3 * 1024 * 1024) * 2;
            var sw = Stopwatch.StartNew();
            using (var dataSegment = new Segment(2 * 1024 * 1024))
            using (var destBuffer = new Segment((int)destLen))
            {
                ulong offset = 0;
                while (offset < sectorsToRead)
                {
                    var read = Math.Min(4096, sectorsToRead - offset);
                    io.ReadClusters(offset, (uint)read, dataSegment, false);
                    // compress2 replaced the value at destSize with the last output length, so it
                    // is reset to the full capacity before every call.
                    Marshal.WriteInt32(destSize, (int)destLen);
                    // zlib reports errors as negative codes; any of them aborts the loop.
                    if (Compress2(destBuffer.Data, destSize, dataSegment.Data, (uint)read, 9) < 0)
                        throw new Exception();
                    offset += read;
                }
            }
            sw.Stop();
            // The count is taken as 512-byte units: 6291456 × 512 = 3221225472 bytes, divided by
            // 1e6 and by seconds, gives decimal MB/s.
            var speed = sectorsToRead * 512 / 1000d / 1000d / sw.Elapsed.TotalSeconds;
            Console.WriteLine("Speed: {0} MB/sec", speed);
        }

        /// <summary>
        /// Measures write throughput for 1000000000 bytes written in 2 MiB pieces into an image
        /// with 4096 sectors per chunk.
        /// </summary>
        private static void TestSpeed(bool compressed)
        {
            Console.WriteLine("Test speed {0}.", compressed ? "compressed" : "notcompressed");
            EraseDirectoryBeforeTest();
            var filename = String.Format(@"D:\speedtest-{0}-csharp.E01", compressed ? "compressed" : "notcompressed");

            var sw = new Stopwatch();

            // The seed is printed so that a run's random layout can be rebuilt with new
            // Random(seed).
            var seed = new Random().Next();
            Console.WriteLine("Seed: " + seed);
            var rand = new Random(seed);
            
            using (var ewf = EWFImageFile.CreateNew(CreateParams(filename, 4096, compressed: compressed)))
            {
                using (var bigRandomData = new Segment(100000000))
                {
                    // ceil(1000000000 / 2097152) = ceil(476.84) = 477 source segments, one for
                    // each write call below.
                    var blockCount = (int)Math.Ceiling((double)1000000000/(2*1024*1024));  
                    // Each start is below 100000000 − 2097152 − 1, so a 2 MiB length from it stays
                    // inside the 100000000-byte buffer.
                    var segments = Enumerable.Range(0, blockCount).Select(x => new Segment(bigRandomData, (uint)rand.Next(100000000 - 2*1024*1024 - 1), (uint)(2*1024*1024))).ToArray();

                    var processed = 0ul;
                        Console.WriteLine("Writing...");
                        var cursegment = 0;
                        sw.Start();
                        while (processed < 1000000000)
                        {
                            // The first 476 writes are 2097152 bytes each; the last is 1000000000
                            // − 998244352 = 1755648 bytes.
                            var chunkSize = Math.Min(2 * 1024 * 1024, 1000000000 - processed);
                            var written = ewf.WriteData(segments[cursegment], processed, (uint)chunkSize);
                            processed += written;
                            cursegment++;
                        }
                        sw.Stop();
                        // The loop stops at or past the target; this catches a write that carried
                        // processed beyond it.
                        if (processed != 1000000000)
                        {
                            throw new Exception("processed != fileSize");
                        }
                }
            }
            Console.WriteLine("Done. ");
            // Treats the 1000000000 bytes as 1000 decimal MB.
            var speed = 1000 / sw.Elapsed.TotalSeconds;
            Console.WriteLine("EWF Write speed: {0} MB/sec", speed);
            Console.WriteLine();
        }

        /// <summary>
        /// Deletes every .E01 and .img file in D:\ so each test starts with no output left by an
        /// earlier run.
        /// </summary>
        private static void EraseDirectoryBeforeTest()
        {
            var extensions = new[] { "*.E01", "*.img" };
            foreach (var extension in extensions)
            foreach (var file in Directory.EnumerateFiles(@"D:\", extension))
                File.Delete(file);
        }

        /// <summary>
        /// Writes random data to a reference .img file and an .E01 image, reads the image back into
        /// a copy file in random-sized pieces, and throws unless the copy equals the reference.
        /// </summary>
        private static void TestWriteRead(bool compressed, bool sequential, bool big, bool resume = false, bool log = false)
        {
			Console.WriteLine("Test {0} {1}{2}{3}.", sequential ? "sequential" : "random", compressed ? "compressed" : "notcompressed", big ? " big" : "", resume ? " with resume" : "");
            EraseDirectoryBeforeTest();
            var originfilename = String.Format(@"D:\{0}-{1}{2}.img", sequential ? "sequential" : "random", compressed ? "compressed" : "notcompressed", big ? "-big" : "");
            var ewfname =        String.Format(@"D:\{0}-{1}{2}-csharp.E01", sequential ? "sequential" : "random", compressed ? "compressed" : "notcompressed", big ? "-big" : "");
            var copyfilename =   String.Format(@"D:\{0}-{1}{2}-copy.img", sequential ? "sequential" : "random", compressed ? "compressed" : "notcompressed", big ? "-big" : "");

            // Big runs always log, because they last long enough for progress output to matter.
            log |= big;
            var sw = new Stopwatch();

            var seed = new Random().Next();
            Console.WriteLine("Seed: " + seed);
            var rand = new Random(seed);

            // "ewfChunkSize" sets the chunk size in bytes; WriteToFile divides it by 512, giving 64
            // or 2 sectors per chunk.
            var ewfChunkSize = big ? 32768 : 1024;

            // 2200000000 bytes for big runs, 10000000 otherwise; with resume the first pass writes
            // half and the second reopens the image to finish.
            var fileSize = (ulong) (big ? 2200000000 : 10000000);

            if (resume)
                fileSize /= 2;

            // Big: 2097152 to 3145728 bytes per write; small: 2048 to 3072. Random.Next excludes
            // the upper bound, so no piece reaches maxChunkSize and every piece fits a
            // maxChunkSize segment.
            var minChunkSize = (big ? 64*ewfChunkSize : 2*ewfChunkSize);
            var maxChunkSize = (big ? 96*ewfChunkSize : 3*ewfChunkSize);

            if (log)
            {
                Console.WriteLine("Writing...");
                sw.Start();
            }

            var processed = 0ul;
            // processed is passed by ref so a resumed pass continues exactly where the first one
            // stopped.
            WriteToFile(compressed, sequential, log, originfilename, ewfname, ewfChunkSize, maxChunkSize, ref processed,
                fileSize, rand, minChunkSize, sw, 5000, false);

            if (resume)
            {
                // Restores the full size after the earlier halving, e.g. 1100000000 back to
                // 2200000000.
                fileSize = 2*fileSize;
                WriteToFile(compressed, sequential, log, originfilename, ewfname, ewfChunkSize, maxChunkSize, ref processed,
                    fileSize, rand, minChunkSize, sw, 5000, true);
            }

            if (log)
            {
                Console.WriteLine("Done.");
                Console.WriteLine("Reading...");
                sw.Restart();
            }

            using (var ewf = EWFImageFile.OpenExisting(ewfname))
            {
                var ewfMediaSize = ewf.MediaSize;
                var originSize = new FileInfo(originfilename).Length;
                // A size mismatch is reported before any data is compared.
                if (((long)ewfMediaSize) != originSize)
                {
                    throw new Exception("Files are different: ewfMediaSize != originSize");
                }

                processed = 0;
                var mediaSize = ewf.MediaSize;
                using (var resultDataSegment = new Segment((uint)maxChunkSize))
                {
                    using (var destDataFile = File.OpenWrite(copyfilename))
                    {
                        while (processed < mediaSize)
                        {
                            // Read sizes are drawn again from the same range, independent of the
                            // write sizes, so reads cross write boundaries.
                            var chunkSize = Math.Min((ulong)rand.Next(minChunkSize, maxChunkSize), mediaSize - processed);
                            var read = ewf.ReadData(resultDataSegment, processed, (uint)chunkSize);
                            processed += read;
                            // Writes chunkSize bytes from the segment's byte array into the copy,
                            // whatever count ReadData returned.
                            destDataFile.Write(resultDataSegment.GetByteArray(), 0, (int)chunkSize);
                            if (log && sw.ElapsedMilliseconds > 5000)
                            {
                                Console.WriteLine((int)Math.Round((double)processed / mediaSize * 100));
                                sw.Restart();
                            }
                        }
                    }
                }
            }

            if (log)
            {
                Console.WriteLine("Done.");
                Console.WriteLine("Validating...");
                sw.Restart();
            }
            // The final check compares the full copy against the reference file.
            if (!Helper.FilesAreEqual(new FileInfo(originfilename), new FileInfo(copyfilename)))
            {
                throw new Exception("Files are different.");
            }

            if (log)
            {
                Console.WriteLine("Done.");
            }
            Console.WriteLine("***Passed...");
            Console.WriteLine();
        }

        /// <summary>
        /// Appends random-sized pieces until processed reaches fileSize; in random mode each append
        /// is followed by three overwrites inside the range already written, so the image must
        /// handle rewrites of existing chunks.
        /// </summary>
        private static void WriteToFile(bool compressed, bool sequential, bool log, string origin, string ewfName,
            int ewfChunkSize, int maxChunkSize, ref ulong processed, ulong fileSize, Random random, int minChunkSize, Stopwatch sw,
            int logSpeedInterval, bool resume)
        {
            // ewfChunkSize is in bytes, so 32768 gives 64 sectors per chunk and 1024 gives 2; the
            // parameters only matter when a new image is created.
            var par = CreateParams(ewfName, (uint) (ewfChunkSize/512), compressed);
            using (var ewf = resume ? EWFImageFile.OpenExisting(ewfName) : EWFImageFile.CreateNew(par))
            {
                // File.OpenWrite keeps existing content, which the resumed pass relies on; for a
                // fresh pass the earlier directory erase leaves no stale bytes.
                using (var originStream = File.OpenWrite(origin))
                {
                    using (var dataSegment = new Segment(maxChunkSize))
                    {
                        var rnd = new byte[maxChunkSize];
                        // On resume this puts the reference file's write position at the first
                        // byte not yet written.
                        originStream.Seek((long) processed, SeekOrigin.Begin);
                        while (processed < fileSize)
                        {
                            var chunkSize = (ulong) random.Next(minChunkSize, maxChunkSize);
                            var processedSize = Math.Min(chunkSize, fileSize - processed);

                            // The same random bytes go to the reference file and, through
                            // dataSegment, to the image, so the two stay identical.
                            random.NextBytes(rnd);
                            originStream.Write(rnd, 0, (int) processedSize);
                            Marshal.Copy(rnd, 0, dataSegment.Data, (int) processedSize);

                            var written = ewf.WriteData(dataSegment, processed, (uint) processedSize);
                            // A short write is treated as a failure here.
                            if (written != processedSize)
                            {
                                throw new Exception(
                                    string.Format("Write size and request size mismatch: request {0}, result {1}",
                                        processedSize, written));
                            }
                            processed += processedSize;

                            if (log)
                            {
                                if (sw.ElapsedMilliseconds > logSpeedInterval)
                                {
                                    Console.WriteLine((int) Math.Round((double) processed/fileSize*100));
                                    sw.Restart();
                                }
                            }
                            // Each overwrite below writes identical bytes to the reference file
                            // and the image, so the final comparison stays valid.
                            if (!sequential)
                            {
                                var oldpos = originStream.Position;

                                // First overwrite: a random start in [0, processed) and a length
                                // capped at processed.
                                var newchunksize = Math.Min(processed, (ulong) random.Next(minChunkSize, maxChunkSize));
                                var offset = (long) (random.NextDouble() * processed);
                                random.NextBytes(rnd);
                                originStream.Position = offset;
                                originStream.Write(rnd, 0, (int) newchunksize);
                                Marshal.Copy(rnd, 0, dataSegment.Data, (int) newchunksize);
                                ewf.WriteData(dataSegment, (ulong) offset, (uint) newchunksize);
                                
                                // Second overwrite starts at offset 0; when the drawn length
                                // exceeds the data written so far, a length below processed is
                                // drawn instead, e.g. processed 2500 gives 0 to 2499.
                                newchunksize = (ulong) random.Next(minChunkSize, maxChunkSize);
                                if (newchunksize > processed)
                                {
                                    newchunksize = (ulong) random.Next((int) processed);
                                }
                                random.NextBytes(rnd);
                                originStream.Position = 0;
                                originStream.Write(rnd, 0, (int) newchunksize);
                                Marshal.Copy(rnd, 0, dataSegment.Data, (int) newchunksize);
                                ewf.WriteData(dataSegment, (ulong) 0, (uint) newchunksize);
                                
                                newchunksize = (ulong) random.Next(minChunkSize, maxChunkSize);
                                if (newchunksize > processed)
                                {
                                    newchunksize = (ulong) random.Next((int) processed);
                                }
                                // Third overwrite ends exactly at processed, so it touches the
                                // most recently appended data.
                                offset = (long) (processed - newchunksize);
                                random.NextBytes(rnd);
                                originStream.Position = offset;
                                originStream.Write(rnd, 0, (int) newchunksize);
                                Marshal.Copy(rnd, 0, dataSegment.Data, (int) newchunksize);
                                ewf.WriteData(dataSegment, (ulong) offset, (uint) newchunksize);
                                
                                // Returns the reference stream to the append position so the next
                                // piece follows the previous one.
                                originStream.Position = oldpos;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the creation parameters every test shares: fixed short text for the descriptive
        /// fields, a fixed physical media type, and Best compression or None.
        /// </summary>
        internal static EWFImageFileCreateParams CreateParams(string ewfName, uint sectorsPerChunk, bool compressed)
        {
            return new EWFImageFileCreateParams(ewfName, 0, new Version())
            {
                CaseNumber = "case",
                Description = "desc",
                EvidenceNumber = "evid",
                ExaminerName = "exam",
                Notes = "note",
                Model = "mode",
                Serial = "seri",
                SectorsPerChunk = sectorsPerChunk,
                CompressionMode = compressed ? EWFCompressionMode.Best : EWFCompressionMode.None,
                MediaType = EWFMediaType.Fixed,
                MediaFlags = EWFMediaFlags.Physical
            };
        }
    }
}
