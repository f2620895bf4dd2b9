using System;
using System.Security.Cryptography;

namespace Quatetec.Crypto
{
	public static class CryRandom
	{
		/// <summary>
		/// Fills nCount bytes of vBuffer, starting at nOffset, from the system's cryptographic
		/// random number generator.
		/// </summary>
		public static void FillRandomBytes(byte[] vBuffer, int nOffset, int nCount)
		{
			RandomNumberGenerator.Fill(new Span<byte>(vBuffer, nOffset, nCount));
		}
	}
}
