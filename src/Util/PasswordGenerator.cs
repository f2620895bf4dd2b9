/*
 * Rates and generates passwords. GetStrength scores only the widest character class found, scaled
 * by length, plus an iteration bonus, and GetRating sorts that score into four bands. Generate and
 * GenerateText draw four CryRandom bytes per character and reduce them modulo the charset length;
 * GenerateText also mixes vowels and consonants so the text stays pronounceable.
 */
using System;
using System.Text;
using Quatetec.Crypto;

namespace Quatetec.Util
{
	public static class PasswordGenerator
	{
		public static PasswordCharClasses GetCharClass(char ch)
		{
			if (ch >= '0' && ch <= '9') return PasswordCharClasses.Digits;
			if (ch >= 'a' && ch <= 'z') return PasswordCharClasses.Lower;
			if (ch >= 'A' && ch <= 'Z') return PasswordCharClasses.Upper;
			// Anything below 127 that is not a letter or digit, control characters included,
			// counts as Ascii; 127 and above counts as Latin.
			if (ch < 127) return PasswordCharClasses.Ascii;
			return PasswordCharClasses.Latin;
		}

		public static PasswordCharClasses GetCharClasses(string sPassword)
		{
			// An empty password yields None, so GetStrength then scores it 0 plus the iteration
			// bonus.
			PasswordCharClasses eMaxClasses = PasswordCharClasses.None;
			for (int i = 0; i < sPassword.Length; ++i)
				eMaxClasses |= PasswordGenerator.GetCharClass(sPassword[i]);
			return eMaxClasses;
		}

		public static int GetStrength(string sPassword, int nIterations = 0)
		{
			PasswordCharClasses eMaxClasses = PasswordGenerator.GetCharClasses(sPassword);
			int nCharsetBits = 0;
			if ((eMaxClasses & PasswordCharClasses.Latin) != 0) nCharsetBits = 497088;
			else if ((eMaxClasses & PasswordCharClasses.Ascii) != 0) nCharsetBits = 430562;
			else if ((eMaxClasses & PasswordCharClasses.Upper) != 0) nCharsetBits = 390214;
			else if ((eMaxClasses & PasswordCharClasses.Lower) != 0) nCharsetBits = 338816;
			else if ((eMaxClasses & PasswordCharClasses.Digits) != 0) nCharsetBits = 217705;
			// Shift binds looser than addition, so this is (bits * length + 32768) >> 16, a
			// division by 65536 rounded to nearest; eight digits give (1741640 + 32768) >> 16 =
			// 27.
			int nStrength = nCharsetBits * sPassword.Length + 32768 >> 16;
			if (nIterations > 0)
			{
				// The bonus is the floor of log2(nIterations), capped at 10: 300 iterations add 8,
				// and a single iteration adds nothing.
				if (nIterations >= 1024) nStrength += 10;
				else if (nIterations >= 512) nStrength += 9;
				else if (nIterations >= 256) nStrength += 8;
				else if (nIterations >= 128) nStrength += 7;
				else if (nIterations >= 64) nStrength += 6;
				else if (nIterations >= 32) nStrength += 5;
				else if (nIterations >= 16) nStrength += 4;
				else if (nIterations >= 8) nStrength += 3;
				else if (nIterations >= 4) nStrength += 2;
				else if (nIterations >= 2) nStrength += 1;
			}
			return nStrength;
		}

		public static PasswordRating GetRating(int nStrength)
		{
			PasswordRating eRating;
			// Bands: below 56 is Weak, 56 to 63 Medium, 64 to 71 Strong, 72 and above VeryStrong.
			if (nStrength < 56) eRating = PasswordRating.Weak;
			else if (nStrength < 64) eRating = PasswordRating.Medium;
			else if (nStrength < 72) eRating = PasswordRating.Strong;
			else eRating = PasswordRating.VeryStrong;
			return eRating;
		}

		public static string GenerateText(int nLength)
		{
			StringBuilder sb = new StringBuilder(nLength);
			byte[] vRandom = new byte[4];
			for (int i = 0; i < nLength; ++i)
			{
				CryRandom.FillRandomBytes(vRandom, 0, 4);
				uint nRandom = BitConverter.ToUInt32(vRandom, 0);

				string sCharset = "abcdefghijklmnopqrstuvwxyz";

				// The second letter and, from length 3 on, the last letter take the opposite type
				// of the letter before: a consonant after a vowel, otherwise a vowel; y counts as
				// a consonant.
				if (i == 1 || (i >= 2 && i == nLength - 1))
				{
					if ("aeiou".IndexOf(sb[i - 1]) >= 0) sCharset = "bcdfghjklmnpqrstvwxyz"; // 21
					else sCharset = "aeiou"; // 5
				}
				else if (i >= 2)
				{
					bool fPrevPrevVowel = "aeiou".IndexOf(sb[i - 2]) >= 0;
					bool fPrevVowel = "aeiou".IndexOf(sb[i - 1]) >= 0;

					// After v or w a vowel follows; two vowels force a consonant, two consonants
					// force a vowel, and a mixed pair allows any letter.
					if ("vw".IndexOf(sb[i - 1]) >= 0) sCharset = "aeiou"; // 5
					else if (fPrevPrevVowel && fPrevVowel) sCharset = "bcdfghjklmnpqrstvwxyz"; // 21
					else if (!fPrevPrevVowel && !fPrevVowel) sCharset = "aeiou"; // 5
					else sCharset = "abcdefghijklmnopqrstuvwxyz"; // 26
				}

				sb.Append(sCharset[(int)(nRandom % (uint)sCharset.Length)]);
			}
			return sb.ToString();
		}

		public static string Generate(int nLength, string sCharset)
		{
			StringBuilder sb = new StringBuilder(nLength);
			byte[] vRandom = new byte[4];
			for (int i = 0; i < nLength; ++i)
			{
				CryRandom.FillRandomBytes(vRandom, 0, 4);
				uint nRandom = BitConverter.ToUInt32(vRandom, 0);
				// sCharset must be non-empty, since an empty one makes this modulo divide by zero.
				sb.Append(sCharset[(int)(nRandom % (uint)sCharset.Length)]);
			}
			return sb.ToString();
		}

		public static string GetCharset(PasswordMode nMode)
		{
			// Modes without a case leave this null.
			string sCharset = null;

			switch (nMode)
			{
				case PasswordMode.Digits: sCharset = "0123456789"; break;
				case PasswordMode.Text: sCharset = "abcdefghijklmnopqrstuvwxyz"; break;
				case PasswordMode.Random: sCharset = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ"; break;
				case PasswordMode.Crazy: sCharset = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ!\"#$%&()*+,-./:;<=>?@[\\]_{|}"; break;
			}

			return sCharset;
		}
	}
}
