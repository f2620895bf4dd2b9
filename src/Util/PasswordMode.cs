/*
 * Four constants numbered 0 to 3; Digits is the default.
 */
namespace Quatetec.Util
{
	public enum PasswordMode
	{
		Digits,
		Text,
		Random,
		Crazy
	}
}
