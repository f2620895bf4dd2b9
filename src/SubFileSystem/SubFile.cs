using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quatetec.SubFileSystem
{
	/// <summary>
	/// A password-protected container file of named streams (the .wlt wallet). The streams are kept
	/// in memory while the container is open; the whole directory is written as one encrypted blob
	/// when the container is created, re-keyed and closed.
	///
	/// File layout: the plain header "QSFS", version, block size, cipher, security flags, type GUID,
	/// file GUID, PBKDF2 rounds, 32-byte salt and 16-byte IV; then the AES-256-CBC ciphertext of
	/// the directory (entry count, then per entry name, flags, data length and data); last the
	/// HMAC-SHA256 of header and ciphertext. AES and HMAC keys are the two halves of 64 bytes
	/// PBKDF2-HMAC-SHA256 derived from the UTF-8 password and the salt; every write takes a new
	/// salt and IV.
	/// </summary>
	public class SubFile
	{
		private static readonly byte[] MAGIC = new byte[] { (byte)'Q', (byte)'S', (byte)'F', (byte)'S' };
		private const int VERSION = 1;
		private const int ROUNDS = 100000;
		private const int SALT_SIZE = 32;

		private string m_sFilePath;
		private int m_nBlockSize;
		private string m_sPassword;
		private SubFileSecurityFlags m_nSecFlags;
		private Guid m_tTypeGuid;
		private Guid m_tFileGuid;
		private SubFileCipher m_nCipher;
		private SubDir m_aRootDir;

		public SubFile()
		{
		}

		#region Accessors

		/// <summary>
		/// Path of the container file, as given to Create.
		/// </summary>
		public string Filename
		{
			get { return m_sFilePath; }
		}

		/// <summary>
		/// GUID given to the container when it was created.
		/// </summary>
		public Guid FileGuid
		{
			get { return m_tFileGuid; }
		}

		public SubFileSecurityFlags SecurityFlags
		{
			get { return m_nSecFlags; }
		}

		/// <summary>
		/// The directory of named streams; null while the container is not open.
		/// </summary>
		public SubDir RootDir
		{
			get { return m_aRootDir; }
		}

		#endregion

		#region Operations

		/// <summary>
		/// Creates the container file (an existing file is overwritten) with an empty directory and
		/// leaves the container open.
		/// </summary>
		/// <param name="sFilePath">Path of the container file</param>
		/// <param name="nBlockSize">Block size, recorded in the header</param>
		/// <param name="sPassword">Password the file is encrypted with</param>
		/// <param name="nSecFlags">Security options</param>
		/// <param name="tTypeGuid">Kind of container, recorded in the header</param>
		/// <param name="nReserved">Unused, 0</param>
		/// <param name="nCipher">Cipher of the file</param>
		public SubFileResult Create(string sFilePath, int nBlockSize, string sPassword, SubFileSecurityFlags nSecFlags,
			Guid tTypeGuid, int nReserved, SubFileCipher nCipher)
		{
			m_sFilePath = sFilePath;
			m_nBlockSize = nBlockSize;
			m_sPassword = sPassword;
			m_nSecFlags = nSecFlags;
			m_tTypeGuid = tTypeGuid;
			m_tFileGuid = SubUtil.GenerateGUID();
			m_nCipher = nCipher;
			m_aRootDir = new SubDir();

			try
			{
				_Write();
			}
			catch (Exception)
			{
				_Reset();
				return SubFileResult.UnknownError;
			}

			return SubFileResult.Success;
		}

		/// <summary>
		/// Writes the directory to the file and closes the container. The container is closed even
		/// when the write fails.
		/// </summary>
		public SubFileCloseResult Close()
		{
			if (m_aRootDir == null)
				return SubFileCloseResult.UnknownError;

			SubFileCloseResult nResult = SubFileCloseResult.Success;
			try
			{
				_Write();
			}
			catch (Exception)
			{
				nResult = SubFileCloseResult.UnknownError;
			}

			_Reset();
			return nResult;
		}

		/// <summary>
		/// Re-writes the file under the new password. When that fails, the old password and flags
		/// stay in force.
		/// </summary>
		/// <param name="sNewPassword">The new password</param>
		/// <param name="nSecFlags">The new security options</param>
		/// <param name="nReserved">Unused, 0</param>
		public SubFileResult ChangePassword(string sNewPassword, SubFileSecurityFlags nSecFlags, int nReserved)
		{
			if (m_aRootDir == null)
				return SubFileResult.UnknownError;

			string sOldPassword = m_sPassword;
			SubFileSecurityFlags nOldSecFlags = m_nSecFlags;
			m_sPassword = sNewPassword;
			m_nSecFlags = nSecFlags;

			try
			{
				_Write();
			}
			catch (Exception)
			{
				m_sPassword = sOldPassword;
				m_nSecFlags = nOldSecFlags;
				return SubFileResult.UnknownError;
			}

			return SubFileResult.Success;
		}

		#endregion

		#region Private methods

		private void _Reset()
		{
			m_sPassword = null;
			m_aRootDir = null;
		}

		/// <summary>
		/// Writes header, encrypted directory and MAC to the file in one go.
		/// </summary>
		private void _Write()
		{
			byte[] vbSalt = RandomNumberGenerator.GetBytes(SALT_SIZE);
			byte[] vbKeys = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(m_sPassword), vbSalt, ROUNDS,
				HashAlgorithmName.SHA256, 64);
			byte[] vbAesKey = new byte[32];
			byte[] vbMacKey = new byte[32];
			Buffer.BlockCopy(vbKeys, 0, vbAesKey, 0, 32);
			Buffer.BlockCopy(vbKeys, 32, vbMacKey, 0, 32);

			MemoryStream aFile = new MemoryStream();
			BinaryWriter aWriter = new BinaryWriter(aFile);

			using (Aes aAes = Aes.Create())
			{
				aAes.Key = vbAesKey;
				aAes.GenerateIV();

				aWriter.Write(MAGIC);
				aWriter.Write(VERSION);
				aWriter.Write(m_nBlockSize);
				aWriter.Write((int)m_nCipher);
				aWriter.Write((int)m_nSecFlags);
				aWriter.Write(m_tTypeGuid.ToByteArray());
				aWriter.Write(m_tFileGuid.ToByteArray());
				aWriter.Write(ROUNDS);
				aWriter.Write(vbSalt);
				aWriter.Write(aAes.IV);
				aWriter.Write(aAes.EncryptCbc(_GetDirectoryBytes(), aAes.IV, PaddingMode.PKCS7));
			}
			aWriter.Flush();

			aWriter.Write(HMACSHA256.HashData(vbMacKey, aFile.ToArray()));
			aWriter.Flush();

			File.WriteAllBytes(m_sFilePath, aFile.ToArray());
		}

		/// <summary>
		/// The directory in plain form: entry count, then name, flags, length and data per entry.
		/// </summary>
		private byte[] _GetDirectoryBytes()
		{
			MemoryStream aStream = new MemoryStream();
			BinaryWriter aWriter = new BinaryWriter(aStream, Encoding.UTF8);

			aWriter.Write(m_aRootDir.Entries.Count);
			foreach (SubDirEntry aEntry in m_aRootDir.Entries)
			{
				aWriter.Write(aEntry.Name);
				aWriter.Write((int)aEntry.Flags);
				aWriter.Write(aEntry.Data.Length);
				aWriter.Write(aEntry.Data);
			}
			aWriter.Flush();

			return aStream.ToArray();
		}

		#endregion
	}
}
