using System;
using System.Security.Cryptography;

namespace Common.Encryption.XTS_AES
{
    /// <summary>
    /// Transforms whole sectors in place. Sector n of the segment uses startSector + n as its
    /// tweak; each 16-byte block is XORed with the tweak before and after the AES step, and the
    /// tweak is multiplied by x in GF(2^128) from block to block.
    /// </summary>
    public class XtsCryptoTransform
    {
        private const int AES_BLOCK_SIZE = 16;
        private const byte GF_128_FEEDBACK = 0x87;

        private readonly ICryptoTransform __DataTransform;
        private readonly ICryptoTransform __TweakEncryptor;

        internal XtsCryptoTransform(ICryptoTransform dataTransform, ICryptoTransform tweakEncryptor)
        {
            __DataTransform  = dataTransform;
            __TweakEncryptor = tweakEncryptor;
        }

        public void TransformSegment(Segment data, ulong startSector, int sectorSize)
        {
            var bytes  = data.GetByteArray();
            var sector = new byte[sectorSize];
            var tweaks = new byte[sectorSize];
            var tweak  = new byte[AES_BLOCK_SIZE];

            for (int offset = 0; offset + sectorSize <= bytes.Length; offset += sectorSize)
            {
                Array.Clear(tweak, 0, AES_BLOCK_SIZE);
                BitConverter.GetBytes(startSector + (ulong)(offset / sectorSize)).CopyTo(tweak, 0);
                __TweakEncryptor.TransformBlock(tweak, 0, AES_BLOCK_SIZE, tweak, 0);

                for (int block = 0; block < sectorSize; block += AES_BLOCK_SIZE)
                {
                    Buffer.BlockCopy(tweak, 0, tweaks, block, AES_BLOCK_SIZE);
                    MultiplyByX(tweak);
                }

                for (int i = 0; i < sectorSize; i++)
                {
                    sector[i] = (byte)(bytes[offset + i] ^ tweaks[i]);
                }

                __DataTransform.TransformBlock(sector, 0, sectorSize, sector, 0);

                for (int i = 0; i < sectorSize; i++)
                {
                    bytes[offset + i] = (byte)(sector[i] ^ tweaks[i]);
                }
            }

            Segment.CopyBytesToSegment(bytes, data);
        }

        private static void MultiplyByX(byte[] tweak)
        {
            int carry = 0;
            for (int i = 0; i < AES_BLOCK_SIZE; i++)
            {
                int next = tweak[i] >> 7;
                tweak[i] = (byte)((tweak[i] << 1) | carry);
                carry    = next;
            }

            if (carry != 0)
            {
                tweak[0] ^= GF_128_FEEDBACK;
            }
        }
    }
}
