/*
 * Pins the rating bands, the strength of known passwords, and the length and characters of
 * generated passwords.
 */
using System.Linq;
using Quatetec.Util;
using Xunit;

namespace Security.Tests
{
    public class PasswordGeneratorTests
    {
        /// <summary>
        /// The rows sit on both sides of each boundary: below 56 is Weak, 56 to 63 Medium, 64 to 71
        /// Strong, and 72 and above VeryStrong.
        /// </summary>
        [Theory]
        [InlineData(55, PasswordRating.Weak)]
        [InlineData(56, PasswordRating.Medium)]
        [InlineData(63, PasswordRating.Medium)]
        [InlineData(64, PasswordRating.Strong)]
        [InlineData(71, PasswordRating.Strong)]
        [InlineData(72, PasswordRating.VeryStrong)]
        public void RatingThresholds(int nStrength, PasswordRating eRating)
        {
            Assert.Equal(eRating, PasswordGenerator.GetRating(nStrength));
        }

        [Theory]
        [InlineData("abcdefghij", 0, 52)]       // (338816*10+32768)>>16 = 52
        [InlineData("abcdefghij", 1024, 62)]    // iterations add at most 10 bits
        [InlineData("abcdefghi1", 0, 52)]       // only the widest class counts
        [InlineData("abcdefghi!", 0, 66)]       // (430562*10+32768)>>16
        [InlineData("abcdefghi\u00e9", 0, 76)]  // (497088*10+32768)>>16
        [InlineData("0123456789", 3, 34)]       // (217705*10+32768)>>16 = 33, +1 from 2 iterations
        public void StrengthOfKnownPasswords(string sPassword, int nIterations, int nStrength)
        {
            Assert.Equal(nStrength, PasswordGenerator.GetStrength(sPassword, nIterations));
        }

        [Fact]
        public void GenerateUsesLengthAndCharsetOfTheMode()
        {
            // Generate takes the charset, not the mode, so every character of the result must come
            // from GetCharset's string for that mode.
            foreach (PasswordMode eMode in new[] { PasswordMode.Digits, PasswordMode.Crazy })
            {
                string sCharset = PasswordGenerator.GetCharset(eMode);
                string s = PasswordGenerator.Generate(40, sCharset);
                Assert.Equal(40, s.Length);
                Assert.All(s, ch => Assert.Contains(ch, sCharset));
            }
        }

        [Fact]
        public void GenerateTextAlternatesVowelsAndConsonants()
        {
            // The output is random, so 20 runs are checked. Each must have 12 lowercase letters, a
            // change of letter class between the first two and between the last two, and never
            // three letters of the same class in a row.
            for (int n = 0; n < 20; n++)
            {
                string s = PasswordGenerator.GenerateText(12);
                Assert.Equal(12, s.Length);
                Assert.All(s, ch => Assert.InRange(ch, 'a', 'z'));
                bool[] vowel = s.Select(ch => "aeiou".IndexOf(ch) >= 0).ToArray();
                Assert.NotEqual(vowel[0], vowel[1]);
                Assert.NotEqual(vowel[10], vowel[11]);
                for (int i = 2; i < s.Length; i++)
                    Assert.False(vowel[i] == vowel[i - 1] && vowel[i] == vowel[i - 2], s);
            }
            // A length of zero gives an empty string.
            Assert.Equal("", PasswordGenerator.GenerateText(0));
        }
    }
}
