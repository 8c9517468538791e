/*
 * Checks a Base58 string carrying a trailing four-byte checksum. The string is decoded into bytes
 * through one BigInteger, with each leading '1' restored as a zero byte. The last four decoded
 * bytes must then equal the first four bytes of a double SHA-256 over the bytes before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

public class Base58ChecksumVerifier
{
	#region Fields

	const int CHECK_SUM_SIZE = 4;
	const string DIGITS = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

	readonly SHA256 __sha256 = new SHA256Managed();

	/// <summary>
	/// Maps each Base58 character to its digit value, so '1' is 0, '2' is 1 and 'z' is 57; a
	/// character outside the alphabet makes the lookup throw KeyNotFoundException.
	/// </summary>
	private static Dictionary<char, int> __DigitsDictionary = DIGITS.Select((x, i) => new KeyValuePair<char, int>(x, i)).ToDictionary(p => p.Key, p => p.Value);

	#endregion

	#region Methods

	public bool Verify(string data)
	{
		byte[] dataToVerify = this.DecodePlain(data);
		return this.VerifyAndRemoveCheckSum(dataToVerify);
	}

	private byte[] DecodePlain(string data)
	{
		BigInteger bi = 0;

		for(int i = 0; i < data.Length; i++)
			bi = bi * 58 + __DigitsDictionary[data[i]];

		// Leading zero bytes vanish in the numeric value, so they are counted from the leading '1'
		// characters and added back in front.
		int nZeros = data.TakeWhile(c => c == '1').Count();

		IEnumerable<byte> pad = Enumerable.Repeat((byte)0, nZeros);
		// net48's ToByteArray is little-endian and signed: reversed, less the sign byte.
		byte[] signed = bi.ToByteArray();
		// For example, 200 gives {200, 0}; reversed this is {0, 200}, and the leading sign byte is
		// dropped to leave {200}.
		byte[] decoded = signed.Reverse().Skip(signed.Length > 1 && signed[signed.Length - 1] == 0 ? 1 : 0).ToArray();

		return pad.Concat(decoded).ToArray();
	}

	private bool VerifyAndRemoveCheckSum( byte[] data )
	{
		// Fewer than four decoded bytes give a negative count, which ComputeHash rejects by
		// throwing.
		byte[] hash = GetCheckSum( data, data.Length - CHECK_SUM_SIZE );
		for ( int i = 0; i < CHECK_SUM_SIZE; i++ )
			if ( hash[i] != data[data.Length - CHECK_SUM_SIZE + i] )
				return false;			
		return true;
	}

	private byte[] GetCheckSum(byte[] data, int count)
	{
		byte[] hash1 = __sha256.ComputeHash(data, 0, count);
		return __sha256.ComputeHash(hash1);
	}

	#endregion
} // Base58ChecksumVerifier
