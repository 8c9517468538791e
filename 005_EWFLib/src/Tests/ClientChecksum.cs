using System.IO;
using System.Security.Cryptography;
using Common;
using Common.Hashing;

namespace NetFSTools.Checksum
{
    /// <summary>
    /// Stand-in for 010's ClientChecksum (native WinHelpers hashing) until the tests reference
    /// NetFSTools: only what HashValidator and the tests call, MD5/SHA1 over the bytes kept so far,
    /// so Digest can be taken again after more updates. Delete this file then.
    /// </summary>
    internal class ClientChecksum
    {
        private readonly HashType __HashType;
        private readonly MemoryStream __Data = new MemoryStream();

        public ClientChecksum(HashType hashType)
        {
            __HashType = hashType;
        }

        public void Update(Segment data, int dataLen)
        {
            __Data.Write(data.GetByteArray(), 0, dataLen);
        }

        public string Digest()
        {
            using HashAlgorithm algorithm = __HashType == HashType.SHA1 ? SHA1.Create() : MD5.Create();
            return Helper.ConvertByteArrayToHexString(algorithm.ComputeHash(__Data.ToArray()));
        }
    }
}
