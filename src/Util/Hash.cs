using System.Security.Cryptography;

namespace Quatetec.Util
{
	/// <summary>
	/// A running MD5: every HashCore call feeds more bytes, HashFinal returns the digest of all of
	/// them.
	/// </summary>
	public class Hash
	{
		private IncrementalHash m_aMD5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

		public void HashCore(byte[] vbData)
		{
			m_aMD5.AppendData(vbData);
		}

		public byte[] HashFinal()
		{
			return m_aMD5.GetHashAndReset();
		}
	}
}
