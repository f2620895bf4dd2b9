// Stand-in for gfoidl.HashFunktionen (CRC32), which NuGet does not serve here: it hands on to
// System.IO.Hashing, the CRC-32 of the string's UTF-8 bytes.
using System.Text;
using System.IO.Hashing;

namespace gfoidl.HashFunktionen
{
	public static class CRC32
	{
		public static uint CRC32OfString(string s)
		{
			return Crc32.HashToUInt32(Encoding.UTF8.GetBytes(s));
		}

		public static int GetHash(string s)
		{
			return unchecked((int)CRC32OfString(s));
		}
	}
}
