using System;

namespace Quatetec.SubFileSystem
{
	/// <summary>
	/// Outcome of creating a container or changing its password. Success is 0; callers use -1 as
	/// "not done", so no value here may be -1.
	/// </summary>
	public enum SubFileResult
	{
		Success = 0,
		UnknownError = 1,
		NoAccess_WrongKey = 2
	}

	/// <summary>
	/// Outcome of closing a container: UnknownError when it was not open or could not be written.
	/// </summary>
	public enum SubFileCloseResult
	{
		Success = 0,
		UnknownError = 1
	}

	/// <summary>
	/// Cipher of the container file: AES-256-CBC, then HMAC-SHA256 over header and ciphertext.
	/// </summary>
	public enum SubFileCipher
	{
		AESwithHamacSHA256 = 1
	}

	/// <summary>
	/// Security options of a container, as given to Create or ChangePassword; none are defined
	/// beyond the default.
	/// </summary>
	[Flags]
	public enum SubFileSecurityFlags
	{
		None = 0
	}

	/// <summary>
	/// Options of one named stream, fixed when the entry is created.
	/// </summary>
	[Flags]
	public enum SubDirEntryFlags
	{
		None = 0,
		Encrypted = 1
	}
}
