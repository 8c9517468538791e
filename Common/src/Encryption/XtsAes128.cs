using System.Security.Cryptography;

namespace Common.Encryption.XTS_AES
{
    /// <summary>
    /// XTS-AES-128 (IEEE 1619): key1 ciphers the data, key2 ciphers the sector number into the
    /// tweak. Both keys are 16 bytes.
    /// </summary>
    public class XtsAes128
    {
        private readonly byte[] __DataKey;
        private readonly byte[] __TweakKey;

        private XtsAes128(byte[] dataKey, byte[] tweakKey)
        {
            __DataKey  = dataKey;
            __TweakKey = tweakKey;
        }

        public static XtsAes128 Create(byte[] key1, byte[] key2)
        {
            return new XtsAes128(key1, key2);
        }

        public XtsCryptoTransform CreateDecryptor()
        {
            return new XtsCryptoTransform(CreateEcb().CreateDecryptor(__DataKey, null), CreateEcb().CreateEncryptor(__TweakKey, null));
        }

        private static Aes CreateEcb()
        {
            var aes     = Aes.Create();
            aes.Mode    = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            return aes;
        }
    }
}
