/*
 * Pairs two MD5 checksums, one for written and one for read data, and asserts their hex digests
 * are equal.
 */
using Common.Hashing;
using NetFSTools.Checksum;
using NUnit.Framework;

namespace EWFLib.Tests
{
    class HashValidator
    {
        public ClientChecksum First { get; } = new ClientChecksum(Common.Hashing.HashType.MD5);
        public ClientChecksum Second { get; } = new ClientChecksum(Common.Hashing.HashType.MD5);

        public void Validate()
        {
            string digest1 = First.Digest();
            string digest2 = Second.Digest();
            Assert.AreEqual(digest1, digest2);
        }
    }
}
