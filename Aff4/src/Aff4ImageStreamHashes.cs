/*
 * Carries the image stream's hashes as pointers to UTF-16 strings in unmanaged memory so the
 * struct can be passed by ref to the native AFF4 calls. The field order sets the layout those
 * calls see. The string properties decode each pointer, reading a zero pointer as an empty string.
 * Equality compares the decoded text, not the pointer values.
 */
namespace Aff4
{
    public struct Aff4ImageStreamHashes
    {
        private readonly nint SHA1Ptr;
        private readonly nint SHA256Ptr;
        private readonly nint SHA512Ptr;
        private readonly nint MD5Ptr;
        private readonly nint Blake2bPtr;

        public string SHA1 => Util.FromPtr(SHA1Ptr);
        public string SHA256 => Util.FromPtr(SHA256Ptr);
        public string SHA512 => Util.FromPtr(SHA512Ptr);
        public string MD5 => Util.FromPtr(MD5Ptr);
        public string Blake2B => Util.FromPtr(Blake2bPtr);

        public Aff4ImageStreamHashes(string sha1, string sha256, string sha512, string md5, string blake2B)
        {
            SHA1Ptr = Util.ToPtr(sha1);
            SHA256Ptr = Util.ToPtr(sha256);
            SHA512Ptr = Util.ToPtr(sha512);
            MD5Ptr = Util.ToPtr(md5);
            Blake2bPtr = Util.ToPtr(blake2B);
        }

        public override bool Equals(object? obj)
        {
            if (obj is Aff4ImageStreamHashes hashes)
            {
                return this == hashes;
            }

            return false;
        }

        #region Equality comparison

        /// <summary>
        /// Two instances with different pointers but the same hash text are equal, and a default
        /// instance equals one built from empty strings.
        /// </summary>
        public static bool operator ==(Aff4ImageStreamHashes x, Aff4ImageStreamHashes y)
        {
            return x.SHA1 == y.SHA1 &&
                   x.SHA256 == y.SHA256 &&
                   x.SHA512 == y.SHA512 &&
                   x.MD5 == y.MD5 &&
                   x.Blake2B == y.Blake2B;
        }

        public static bool operator !=(Aff4ImageStreamHashes x, Aff4ImageStreamHashes y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            // XORs the five decoded string hashes, so it agrees with the text-based equality.
            return SHA1.GetHashCode() ^
                   SHA256.GetHashCode() ^
                   SHA512.GetHashCode() ^
                   MD5.GetHashCode() ^
                   Blake2B.GetHashCode();
        }

        #endregion
    }
}
