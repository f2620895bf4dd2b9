/*
 * Four ordered values, 0 to 3; Weak is lowest and the default.
 */
namespace Quatetec.Util
{
	public enum PasswordRating
	{
		Weak,
		Medium,
		Strong,
		VeryStrong
	}
}
