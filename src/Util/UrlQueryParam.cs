/*
 * Percent-encodes and decodes strings for URL query parameters; null input gives an empty string.
 */
using System;

namespace Quatetec.Util
{
	public class UrlQueryParam
	{
		/// <summary>
		/// Percent-encode string.
		/// </summary>
		public static string PercentEncode(string s)
		{
			if (s == null)
				return "";

			s = Uri.EscapeDataString(s);

			// These replacements ensure !, *, ', ( and ) come out percent-encoded even where
			// EscapeDataString leaves them as they are.
			s = s.Replace("!", "%21");
			s = s.Replace("*", "%2A");
			s = s.Replace("'", "%27");
			s = s.Replace("(", "%28");
			s = s.Replace(")", "%29");
			s = s.Replace("+", "%20");

			return s;
		}

		public static string PercentDecode(string s)
		{
			if (s == null)
				return "";

			s = Uri.UnescapeDataString(s);

			return s;
		}
	}
}
