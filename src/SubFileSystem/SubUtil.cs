using System;

namespace Quatetec.SubFileSystem
{
	/// <summary>
	/// Time stamps and GUIDs of the container file system.
	/// </summary>
	public static class SubUtil
	{
		/// <summary>
		/// The current UTC time in whole seconds since 1970-01-01.
		/// </summary>
		public static int GetTimeStamp()
		{
			return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}

		public static Guid GenerateGUID()
		{
			return Guid.NewGuid();
		}
	}
}
