using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetFSTools.FileValidators;
using NetFSTools.NTFS;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    [TestFixture]
    public class ScanTests
    {
        [Test]
        public void SignatureScanFindsEachFileAtItsSector()
        {
            // 21 MiB: more 5 MiB buffers than the reader keeps ahead of the scanner, so the last
            // sector is only reached after the reader has finished.
            const long sectors = 21 * 2048;
            var image = new byte[sectors * 512];
            void Put(long sector, byte[] header) => Array.Copy(header, 0, image, sector * 512, header.Length);
            Put(100, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0 });
            Put(333, System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            Put(12345, new byte[] { (byte)'B', (byte)'M', 0x36, 0x04, 0, 0 });
            Put(sectors - 1, new byte[] { (byte)'M', (byte)'Z', 0x90, 0 });
            string path = Path.Combine(Path.GetTempPath(), "netfstools-scan-" + Guid.NewGuid() + ".img");
            File.WriteAllBytes(path, image);
            try
            {
                using var space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
                var context = new FSScannerContext(new ClusterLinearizer(space), 512);
                var validators = new FSStructureValidator[] { new JpegValidator(), new GifValidator(), new BmpValidator(), new ExeValidator() };
                var builder = new ContextBuilder(context, validators, new List<PartitionFinder> { new ArtificialPartitionFinder(context, 4, 0) });
                builder.Start();
                builder.WaitCompletion();

                uint[] expected = { 100, 333, 12345, (uint)sectors - 1 };
                for (int i = 0; i < validators.Length; i++)
                {
                    Assert.AreSame(validators[i], context.Validators[i]);
                    CollectionAssert.AreEqual(new[] { expected[i] }, context.FileSignatureSectors[i].EnumItems().ToArray(), validators[i].GetType().Name);
                }
                Assert.AreEqual(0u, builder.StructuresFound);
                Assert.IsEmpty(context.Partitions);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Test]
        public void APlacementAfterItsSignatureProposesNoStart()
        {
            string path = Path.Combine(Path.GetTempPath(), "netfstools-scan-" + Guid.NewGuid() + ".img");
            File.WriteAllBytes(path, new byte[1 << 20]);
            try
            {
                using var space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
                var context = new FSScannerContext(new ClusterLinearizer(space), 512);
                // A signature at sector 126: the placement 63 gives the start 63; 189 lies after it.
                context.AddFileSignatureSector(0, 126);
                context.AddFilePlacement(0, 63);
                context.AddFilePlacement(0, 189);
                var finder = new ArtificialPartitionFinder(context, 4, 0);
                finder.Start();
                finder.WaitCompletion();

                Assert.AreEqual(63, context.Partitions.Single().StartingSector);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Test]
        public void ALoneCandidateStartIsProposedToTheEndOfTheSpace()
        {
            // One JPEG on an NTFS volume at sector 4032 of 32 MiB: one signature, one placement.
            string dir = Path.Combine(Path.GetTempPath(), "netfstools-scan-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                string volume = TestTools.MakeImage(Path.Combine(dir, "ntfs.img"), (65536 - 4032) * 512, "mkntfs", "-F -q -Q", "ntfs-3g");
                string picture = Path.Combine(dir, "pic.jpg");
                File.WriteAllBytes(picture, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0 }.Concat(new byte[10000]).ToArray());
                TestTools.Run("ntfscp", TestTools.Quoted(new[] { "-q", volume, picture, "pic.jpg" }), "ntfs-3g");
                var image = new byte[32 << 20];
                File.ReadAllBytes(volume).CopyTo(image, 4032 * 512);
                string disk = Path.Combine(dir, "disk.img");
                File.WriteAllBytes(disk, image);

                using var space = new OsFileSpace(disk, OsFileOpenMode.ReadOnly);
                var context = new FSScannerContext(new ClusterLinearizer(space), 512);
                var validators = new FSStructureValidator[] { new JpegValidator(), new MFTRecordValidator(), new NTFSBootSectorValidator() };
                var builder = new ContextBuilder(context, validators, new List<PartitionFinder> { new ArtificialPartitionFinder(context, 4, 0) });
                builder.Start();
                builder.WaitCompletion();

                PartitionInfo partition = context.Partitions.Single();
                Assert.AreEqual(4032, partition.StartingSector);
                Assert.AreEqual(65536 - 4032, partition.SectorCount);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
