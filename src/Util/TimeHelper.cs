/*
 * Converts between DateTime values and seconds or milliseconds since the Unix epoch, formats such
 * counts as zero-padded strings and reads a ten-digit count out of a file name.
 */
using System;
using System.IO;

namespace Quatetec.Util
{
	public class TimeHelper
	{
		public static long GetTimestamp(DateTime dt, bool bAddMilliseconds)
		{
			if (dt == DateTime.MinValue)
			{
				return 0;
			}

			// Whole seconds are truncated before the millisecond part is added: 1.5 s after the
			// epoch gives 1 * 1000 + 500 = 1500.
			if (bAddMilliseconds)
				return ((long)((dt.Subtract(new DateTime(1970, 1, 1))).TotalSeconds)) * 1000 + dt.Millisecond;

			return (long)((dt.Subtract(new DateTime(1970, 1, 1))).TotalSeconds);
		}

		public static DateTime GetDateTime(long nTimeStamp, bool bUseMilliseconds)
		{
			DateTime dt;

			if (bUseMilliseconds)
			{
				// A count of 1500 becomes 500 ms on the epoch, and then 1 s is added.
				dt = new DateTime(1970, 1, 1, 0, 0, 0, (int)(nTimeStamp % 1000), DateTimeKind.Utc);
				dt = dt.AddSeconds(nTimeStamp / 1000);
			}
			else
			{
				dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				dt = dt.AddSeconds(nTimeStamp);
			}

			return dt;
		}

		public static string GetString(long nTimeStamp, bool bUseMilliseconds)
		{
			if (bUseMilliseconds == false)
				return nTimeStamp.ToString("D10");

			return nTimeStamp.ToString("D13");
		}

		public static long? GetTimestampFromFilename(string sFileName)
		{
			int nTimestampSize = 10;

			// The name without its extension must be longer than 12 characters.
			if (Path.GetFileNameWithoutExtension(sFileName).Length <= nTimestampSize + 2)
			{
				return null;
			}

			// Without an underscore, LastIndexOf gives -1, so the ten digits are read from the
			// start; report_0123456789.csv yields 123456789.
			int nStart = sFileName.LastIndexOf(@"_") + 1;
			if (sFileName.Length < nStart + nTimestampSize)
			{
				return null;
			}
			string sTimestamp = sFileName.Substring(nStart, nTimestampSize);
			long nTimestamp = 0;
			if (long.TryParse(sTimestamp, out nTimestamp) == false)
			{
				return null;
			}

			return nTimestamp;
		}
	}
}
