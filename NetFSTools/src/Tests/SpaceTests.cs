using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Common;
using Common.Hashing;
using NetFSTools.Checksum;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    [TestFixture]
    public class SpaceTests
    {
        private string __ImagePath;
        private byte[] __Image;

        [SetUp]
        public void MakeImage()
        {
            // 128 sectors of 512 bytes and a 272-byte tail that fills no sector.
            __Image = new byte[128 * 512 + 272];
            new Random(4).NextBytes(__Image);
            __ImagePath = Path.Combine(Path.GetTempPath(), "netfstools-space-" + Guid.NewGuid() + ".img");
            File.WriteAllBytes(__ImagePath, __Image);
        }

        [TearDown]
        public void RemoveImage() => File.Delete(__ImagePath);

        private byte[] Sectors(long first, long count) => __Image.Skip((int)(first * 512)).Take((int)(count * 512)).ToArray();

        private static byte[] Read(IClusterSpace space, ulong start, uint count)
        {
            using var buffer = new Segment(count * space.ClusterSize);
            space.ReadClusters(start, count, buffer);
            return buffer.GetByteArray();
        }

        [Test]
        public void ImageReadsBackThroughTheSpaceAdapters()
        {
            using var space = new OsFileSpace(__ImagePath, OsFileOpenMode.ReadOnly);
            Assert.IsTrue(space.IsInitialized);
            Assert.AreEqual(512u, space.ClusterSize);
            Assert.AreEqual(128ul, space.ClusterCount);
            CollectionAssert.AreEqual(Sectors(3, 5), Read(space, 3, 5));

            var bounded = new BoundedClusterSpace(space, 10, 20);
            CollectionAssert.AreEqual(Sectors(12, 4), Read(bounded, 2, 4));
            Assert.AreEqual(12L, bounded.GetAbsoluteSector(2));

            var cached = new CachedSpace(bounded, 2, 4);
            CollectionAssert.AreEqual(Sectors(11, 6), Read(cached, 1, 6));
            CollectionAssert.AreEqual(Sectors(11, 6), Read(cached, 1, 6));
            Assert.Greater(cached.CacheHits, 0ul);

            var mapping = new ExtentList();
            mapping.AddMapping(0, 100, 4);
            mapping.AddMapping(4, ExtentList.NONE_CLUSTER, 2);
            mapping.AddMapping(6, 20, 3);
            var mapped = new MappedClusterSpace(space, mapping);
            CollectionAssert.AreEqual(Sectors(102, 2).Concat(new byte[2 * 512]).Concat(Sectors(20, 2)).ToArray(), Read(mapped, 2, 6));

            var linear = new ClusterLinearizer(space);
            using var bytes = new Segment(3000);
            linear.ReadData(1000, 3000, bytes);
            CollectionAssert.AreEqual(__Image.Skip(1000).Take(3000).ToArray(), bytes.GetByteArray());

            var clusterized = new LinearClusterizer(new LinearSubSpace(linear, 2048, 8192), 1024);
            CollectionAssert.AreEqual(__Image.Skip(2048 + 3 * 1024).Take(2048).ToArray(), Read(clusterized, 3, 2));
        }

        [Test]
        public void AnExtentListMadeFromExtentsHasTheirBoundsFragmentsAndLength()
        {
            var built = new ExtentList();
            built.AddMapping(2, 100, 4);
            built.AddMapping(6, 300, 2);
            built.AddMapping(10, 50, 1);
            var made = new ExtentList(built.ToList());
            Assert.AreEqual(built, made);
            Assert.AreEqual(7ul, made.MappingLength);
        }

        [Test]
        public void BlocksLargerThanAClusterEndWithTheShortLastBlock()
        {
            using var space = new OsFileSpace(__ImagePath, OsFileOpenMode.ReadOnly);
            var blocks = new ClusterLinearizer(space, 3000).ReadAllByBlocks(1024).Select(block => block.GetByteArray()).ToList();
            CollectionAssert.AreEqual(new[] { 1024, 1024, 952 }, blocks.Select(block => block.Length));
            CollectionAssert.AreEqual(__Image.Take(3000).ToArray(), blocks.SelectMany(block => block).ToArray());
        }

        [Test]
        public void AnImageOpenedWith4096ByteClustersReadsBackThroughItsLinearView()
        {
            using var space = new OsFileSpace(__ImagePath, OsFileOpenMode.ReadOnly, 4096);
            using var bytes = new Segment(3000);
            space.ReadData(1000, 3000, bytes);
            CollectionAssert.AreEqual(__Image.Skip(1000).Take(3000).ToArray(), bytes.GetByteArray());
        }

        [Test]
        public void ReadsOutsideABoundedSpaceAreRefused()
        {
            using var space = new OsFileSpace(__ImagePath, OsFileOpenMode.ReadOnly, 512);
            Assert.AreEqual(128ul, space.ClusterCount);
            var bounded = new BoundedClusterSpace(space, 120, 8);
            Assert.Throws<SpaceAccessViolationException>(() => Read(bounded, 6, 3));
            Assert.Throws<InvalidOperationException>(() => new BoundedClusterSpace(space, 120, 9));
        }

        [Test]
        public void AMissingImageLeavesTheSpaceUninitialized()
        {
            using var space = new OsFileSpace(__ImagePath + ".absent", OsFileOpenMode.ReadOnly);
            Assert.IsFalse(space.IsInitialized);
        }

        private static string Hex(byte[] digest) => string.Concat(digest.Select(b => b.ToString("x2")));

        [Test]
        public void ChecksumsOfASpaceEqualTheKnownDigests()
        {
            Assert.AreEqual(Hex(MD5.Create().ComputeHash(__Image)), ClientChecksum.CalcChecksumOfOsFile(__ImagePath, HashType.MD5, CancellationToken.None));
            Assert.AreEqual(Hex(SHA1.Create().ComputeHash(__Image)), ClientChecksum.CalcChecksumOfOsFile(__ImagePath, HashType.SHA1, CancellationToken.None));
        }

        [Test]
        public void ASavedChecksumStateGoesOnWhereItStopped()
        {
            using var data = new Segment(__Image.Length);
            data.FillFrom(__Image);
            foreach (HashType type in new[] { HashType.MD5, HashType.SHA1 })
            {
                using var first = new ClientChecksum(type);
                first.Update(data, 1000);
                byte[] state = first.GetState();
                string early = first.Digest();
                first.Update(data.Slice(1000), __Image.Length - 1000);

                using var resumed = new ClientChecksum(type);
                resumed.SetState(state);
                Assert.AreEqual(early, resumed.Digest());
                resumed.Update(data.Slice(1000), __Image.Length - 1000);
                Assert.AreEqual(first.Digest(), resumed.Digest());
                HashAlgorithm reference = type == HashType.MD5 ? MD5.Create() : SHA1.Create();
                Assert.AreEqual(Hex(reference.ComputeHash(__Image)), resumed.Digest());
            }
        }
    }
}
