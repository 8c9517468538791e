using System;
using System.IO;
using System.Linq;
using System.Text;
using NetFSTools.BitLocker;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// BitLocker volume headers built from bytes at sector 2048 of an image, with an FVE metadata
    /// block 64 KiB into the volume; and an NTFS boot sector made with mkntfs (ntfs-3g).
    /// </summary>
    [TestFixture]
    public class BitLockerTests
    {
        private const long VolumeStart = 2048 * 512;
        private static readonly Guid VolumeGuid = new Guid("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");

        private string __Folder;

        [SetUp]
        public void MakeFolder() => Directory.CreateDirectory(__Folder = Path.Combine(Path.GetTempPath(), "netfstools-bitlocker-" + Guid.NewGuid()));

        [TearDown]
        public void RemoveFolder() => Directory.Delete(__Folder, true);

        private static void Put(byte[] image, long offset, byte[] bytes) => Array.Copy(bytes, 0, image, offset, bytes.Length);

        [TestCase("Windows7", "BitLocker Windows 7+", "2.0")]
        [TestCase("Vista", "BitLocker Windows Vista", "1.0")]
        [TestCase("ToGo", "BitLocker To Go", "2.0")]
        public void RecognisesAVolumeHeaderAndReadsItsInformation(string format, string name, string version)
        {
            var image = new byte[VolumeStart + 256 * 1024];
            long header = VolumeStart;
            Put(image, header, new byte[] { 0xEB, 0x58, 0x90 });
            Put(image, header + 3, Encoding.ASCII.GetBytes(format == "ToGo" ? "MSWIN4.1" : "-FVE-FS-"));
            Put(image, header + 11, BitConverter.GetBytes((ushort)512));
            image[header + 13] = 8;
            switch (format)
            {
                case "Windows7":
                    Put(image, header + 36, new byte[] { 0xE0, 0x1F, 0x00, 0x00 });
                    for (int i = 0; i < 3; i++)
                        Put(image, header + 0xB0 + 8 * i, BitConverter.GetBytes(0x10000L * (i + 1)));
                    break;
                case "Vista":
                    Put(image, header + 36, new byte[] { 0x80, 0x00, 0x80, 0x00 });
                    // Vista gives the metadata block in clusters: 16 of 4096 bytes.
                    Put(image, header + 0x38, BitConverter.GetBytes(16L));
                    break;
                case "ToGo":
                    image[header + 24] = 63;
                    image[header + 48] = 1;
                    image[header + 50] = 6;
                    for (int i = 0; i < 3; i++)
                        Put(image, header + 440 + 8 * i, BitConverter.GetBytes(0x10000L * (i + 1)));
                    break;
            }
            long block = VolumeStart + 0x10000;
            Put(image, block, Encoding.ASCII.GetBytes("-FVE-FS-"));
            Put(image, block + 10, BitConverter.GetBytes(ushort.Parse(version.Substring(0, 1))));
            Put(image, block + 0x50, VolumeGuid.ToByteArray());
            string path = Path.Combine(__Folder, format + ".img");
            File.WriteAllBytes(path, image);

            using var space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
            BitlockerHelper helper = BitlockerHelperFactory.GetBitlockerHelper(space, 2048);
            Assert.IsNotNull(helper);
            Assert.AreEqual(version, helper.__BitlockerVersion);
            var info = helper.GetVolumeGUIDInfo(false);
            Assert.AreEqual(name, info.Name);
            Assert.AreEqual(VolumeGuid, info.VolumeGUID);
            Assert.AreEqual((ulong)VolumeStart, info.AbsoluteStartOffset);
            Assert.AreEqual((ulong)block, info.FVEMetadataBlockOffsets[0]);
        }

        [Test]
        public void AnNtfsBootSectorIsNotTakenForBitLocker()
        {
            string path = TestTools.MakeImage(Path.Combine(__Folder, "ntfs.img"), 2 * 1024 * 1024, "mkntfs", "-F -q -Q", "ntfs-3g");

            using var space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
            Assert.IsNull(BitlockerHelperFactory.GetBitlockerHelper(space, 0));
        }
    }
}
